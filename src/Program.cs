using System;

public static class Program
{
    /// <summary>
    /// args[0] names the job (NFeWeb, AutClient, AreaClient); the other arguments are the command
    /// items "Name=Value". The job's return value is the exit code.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        ClassConio.CmdItems = args;
        string job = (args.Length > 0 ? args[0] : "");
        if(job == "NFeWeb") return new ClassNFe().NFeWeb();
        if(job == "AutClient") return new ClassElrivik().AutClient();
        if(job == "AreaClient") return new ClassElrivik().AreaClient();
        return 0;
    }
}
