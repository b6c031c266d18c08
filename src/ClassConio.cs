using System;
using System.Text;

/// <summary>
/// Command items ("Name=Value", kept by Main) and C-style text helpers. No exception escapes.
/// </summary>
public class ClassConio
{
    public static string[] CmdItems = new string[0];

    public string GetCmdItem1(string name) // Valor como informado, "" quando ausente
    {
        int i;
        foreach(string s in CmdItems)
        {
            i = (s == null ? -1 : s.IndexOf('='));
            if(i == name.Length && strnicmp(s, name, i) == 0)
                return s.Substring(i + 1);
        }
        return "";
    }

    public string GetCmdItem2(string name)
    {
        return GetCmdItem1(name).Trim();
    }

    public int atoi(string s)
    {
        return (int)atol(s);
    }

    public long atol(string s) // Sinal opcional e dígitos iniciais, senão 0
    {
        int  i = 0, sg = 1;
        long n = 0;
        if(s == null) return 0;
        s = s.Trim();
        if(i < s.Length && (s[i] == '-' || s[i] == '+')) sg = (s[i++] == '-' ? -1 : 1);
        for(; i < s.Length && s[i] >= '0' && s[i] <= '9'; i++)
            n = unchecked(n * 10 + (s[i] - '0'));
        return sg * n;
    }

    public string ltoa(long n)
    {
        return n.ToString();
    }

    public string itoa2(int n)
    {
        return n.ToString("00");
    }

    public int strnicmp(string s1, string s2, int n) // 0 quando os n primeiros caracteres são iguais
    {
        return string.Compare(s1 ?? "", 0, s2 ?? "", 0, n, StringComparison.OrdinalIgnoreCase);
    }

    public string Substring2(string s, int i, int n) // Substring limitada ao texto
    {
        if(s == null || i < 0 || i >= s.Length || n <= 0) return "";
        return s.Substring(i, Math.Min(n, s.Length - i));
    }

    public string PutStr(string s, int n) // Cortada ou completada com espaços até n
    {
        return Substring2(s, 0, n).PadRight(n);
    }

    public string chkstr(string s) // Caracteres de controle viram espaços
    {
        char[] c = (s ?? "").ToCharArray();
        for(int i = 0; i < c.Length; i++)
            if(char.IsControl(c[i])) c[i] = ' ';
        return new string(c);
    }

    public string utctodat1(string s) // Dia "DD" de uma data-hora ISO "AAAA-MM-DDThh:mm:ss"
    {
        return Substring2(s, 8, 2);
    }

    public string atohexa(string s) // Cada caractere em dois dígitos hexadecimais
    {
        StringBuilder sb = new StringBuilder();
        foreach(char c in s ?? "") sb.Append(((int)c).ToString("x2"));
        return sb.ToString();
    }

    public string bytetostr(byte[] b) // Cada byte vira o caractere de mesmo código
    {
        StringBuilder sb = new StringBuilder(b.Length);
        foreach(byte c in b) sb.Append((char)c);
        return sb.ToString();
    }

    /// <summary>2: the text holds UTF-8 byte sequences as characters; 1: other non-ASCII text; 0: ASCII.</summary>
    public int DetectaUtf(string s)
    {
        int ret = 0;
        for(int i = 0; i < (s ?? "").Length; i++)
        {
            if(s[i] < 0x80) continue;
            ret = 1;
            if(s[i] >= 0xC2 && s[i] <= 0xF4 && i + 1 < s.Length && s[i + 1] >= 0x80 && s[i + 1] <= 0xBF)
                return 2;
        }
        return ret;
    }

    public string ConvUtf8Ansi(string s) // Decodifica sequências UTF-8 guardadas como caracteres
    {
        if(DetectaUtf(s) != 2) return s;
        foreach(char c in s) if(c > 0xFF) return s;
        try { return new UTF8Encoding(false, true).GetString(Encoding.GetEncoding(28591).GetBytes(s)); }
        catch(Exception) { return s; }
    }
}
