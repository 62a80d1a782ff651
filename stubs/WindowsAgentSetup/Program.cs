// Stand-in for the agent's WindowsAgentSetup.exe, an outside Windows installer.
// Its silent install puts the agent where the repair tool looks for it: this assembly,
// copied as agent.exe, so the tool reads this project's version. Then it exits 0.
using System.IO;
using System.Reflection;

namespace WindowsAgentSetup
{
    class Program
    {
        static int Main(string[] args)
        {
            File.Copy(Assembly.GetExecutingAssembly().Location, @"C:\Program Files (x86)\N-able Technologies\Windows Agent\bin\agent.exe", true);
            return 0;
        }
    }
}
