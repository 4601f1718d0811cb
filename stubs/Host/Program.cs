// Stand-in for the front program: starts the TitanPos service replacement at the given url, loads
// the plug-in, creates its cash register pointed at that url and reads commands until "quit".
using System;
using System.IO;
using TitanPosService;

namespace Host
{
    public static class Program
    {
        private const string Help =
@"Commands:
  menu | press <n>                      plug-in menu buttons
  login <name> [role] | logout <name>   user sessions (role 'Кассир' makes a cashier)
  order <number> <New|Bill|Closed|Deleted|WaitingForPreliminaryPayment> <fullSum> <resultSum> [stornedNumber]
  closecafe | bill <order>              cafe session closing, bill cheque
  code <code>                           identifier (mark) code check and verification
  open | x | z | data | status | info   register: open session and shift, X/Z report, data, state
  payin <sum> | payout <sum>            cash in / out
  sale <order> <name*price*amount[*discount]>... [cash=<sum>] [card=<sum>]
  refund <order> | cancel <order>       the order's last sale as refund / cancellation
  print <line|line...> | drawer | params | queryinfo
  quit";

        public static void Main(string[] args)
        {
            string url = args.Length > 0 ? args[0] : "http://localhost:18280/tsrv";
            using (var service = new TitanPosServer(url))
            {
                service.Start();
                var host = new FrontHost(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"), Console.In, Console.Out);
                host.LoadPlugin(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FrontHost.PluginFile));
                host.CreateCashRegister(url);
                Console.WriteLine(Help);
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    try
                    {
                        host.Execute(line);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Failed: " + ex.Message);
                    }
                }
                host.Plugin?.Dispose();
            }
        }
    }
}
