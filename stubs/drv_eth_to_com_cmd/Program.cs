// Stand-in for drv_eth_to_com_cmd.exe, the command-line tool of the outside Windows service
// drv_eth_to_com that EthOverUsb starts (with no argument), stops (/STOP) or installs (with the
// init tool's name). The service itself is not rebuilt: this tool only records each call, one line
// in drv_eth_to_com_cmd.log beside it, and prints it.
using System;
using System.IO;
using System.Reflection;

public static class Program
{
    public static void Main(string[] args)
    {
        string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + (args.Length == 0 ? "(no arguments)" : string.Join(" ", args));
        string log = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "drv_eth_to_com_cmd.log");
        File.AppendAllText(log, line + Environment.NewLine);
        Console.WriteLine(line);
    }
}
