using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows.Forms;

/// <summary>
/// Files (all text in UTF-8, in the current folder for Ret, Log, Tr4 and WebServ.txt), message
/// boxes, the status window, gzip and the web service address table.
/// </summary>
public class ClassBD1
{
    Encoding Utf8 = new UTF8Encoding(false);

    public string NameRet()       { return "Ret.txt"; }
    public string NameLog(int n)  { return "Log" + n + ".txt"; }
    public string NameTr4()       { return "Tr4.txt"; }

    public int SaveFileW1(string name, string s)
    {
        try { File.WriteAllText(name, s, Utf8); return 1; }
        catch(Exception) { return 0; }
    }

    public int SaveFileA1(string name, string s)
    {
        try { File.AppendAllText(name, s, Utf8); return 1; }
        catch(Exception) { return 0; }
    }

    public string ReadFile1(string name)
    {
        try { return File.ReadAllText(name, Utf8); }
        catch(Exception) { return ""; }
    }

    /// <summary>
    /// The paths are joined with "\\"; MONO_IOMAP maps them for file streams but not for these
    /// calls, so they get the system's separator.
    /// </summary>
    string Nat(string name)
    {
        return name.Replace('\\', Path.DirectorySeparatorChar);
    }

    public bool FileExists(string name)
    {
        return File.Exists(Nat(name));
    }

    public void mkdir(string dir)
    {
        try { Directory.CreateDirectory(Nat(dir)); } catch(Exception) { }
    }

    public void remove2(string name)
    {
        try { if(name != "") File.Delete(Nat(name)); } catch(Exception) { }
    }

    public void deltree(string dir)
    {
        try { Directory.Delete(Nat(dir), true); } catch(Exception) { }
    }

    public int CopyFile2(string src, string dst) // 0 quando copiado
    {
        try { File.Copy(src, dst, true); return 0; }
        catch(Exception) { return 1; }
    }

    public string GetTmpWinDir()
    {
        return Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar, '\\');
    }

    public void MsgBoxStop1(string s, string title)
    {
        MessageBox.Show(s, title, MessageBoxButtons.OK, MessageBoxIcon.Stop);
    }

    public void MsgBoxInfo1(string s, string title)
    {
        MessageBox.Show(s, title, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    public void SetStatus(DialogBox1 DiaL, string s)
    {
        DiaL.Label1.Text = s;
        DiaL.Show();
        Application.DoEvents();
    }

    public string CompactZipStr64(string s) // gzip e base64
    {
        MemoryStream ms = new MemoryStream();
        byte[] b = Utf8.GetBytes(s);
        using(GZipStream gz = new GZipStream(ms, CompressionMode.Compress))
            gz.Write(b, 0, b.Length);
        return Convert.ToBase64String(ms.ToArray());
    }

    /// <summary>
    /// Unpacks a gzip written as text by SaveFileW1(name, bytetostr(bytes)): each character turns
    /// back into its byte. 0 when done.
    /// </summary>
    public int ExtractZipFile(string src, string dst)
    {
        try
        {
            string s = ReadFile1(src);
            byte[] b = new byte[s.Length];
            for(int i = 0; i < s.Length; i++) b[i] = (byte)s[i];
            MemoryStream mo = new MemoryStream();
            using(GZipStream gz = new GZipStream(new MemoryStream(b), CompressionMode.Decompress))
                gz.CopyTo(mo);
            File.WriteAllBytes(dst, mo.ToArray());
            return 0;
        }
        catch(Exception) { return 1; }
    }

    /// <summary>
    /// WebServ.txt: one line a service, "ctr;key;verW;tpEmis;tpAmb;tpWs;url". The address of the
    /// first line whose six fields all match, "" when none.
    /// </summary>
    public string FindUrlWebServ(int ctr, string key, string verW, int tpEmis, string tpAmb, int tpWs)
    {
        string k = ctr + ";" + key + ";" + verW + ";" + tpEmis + ";" + tpAmb + ";" + tpWs + ";";
        foreach(string s in ReadFile1("WebServ.txt").Split('\n'))
            if(s.StartsWith(k, StringComparison.OrdinalIgnoreCase))
                return s.Substring(k.Length).Trim();
        return "";
    }
}
