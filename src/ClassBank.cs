using System.Security.Cryptography;
using System.Text;

public class ClassBank
{
    /// <summary>SHA-1 (alg 1) of the text's UTF-8 bytes as 40 upper-case hex digits.</summary>
    public string HashCode1(string s, int alg, int fmt)
    {
        StringBuilder sb = new StringBuilder();
        using(SHA1 sha = SHA1.Create())
            foreach(byte b in sha.ComputeHash(Encoding.UTF8.GetBytes(s)))
                sb.Append(b.ToString("X2"));
        return sb.ToString();
    }
}
