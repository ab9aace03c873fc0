using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;

namespace AccWebSiteSynch.Tests
{
    // Starts the database and shop stand-ins of stubs/ where the program's settings point, the shop with
    // the tests' own orders. (Under Mono the settings can't be changed at run time and read empty once a read
    // has run, so they are taken once, as they are.)
    public class StandIns : IDisposable
    {
        static readonly string tests = TestsFolder(), stubs = Path.Combine(tests, "..", "stubs");
        public static readonly NameValueCollection Settings = ConfigurationManager.AppSettings;
        static readonly int databasePort = int.Parse(new SqlConnectionStringBuilder(
            ConfigurationManager.ConnectionStrings["AccDB"].ConnectionString).DataSource.Split(',')[1]);
        Process sqlServer, shop;

        public StandIns()
        {
            StartDatabase();
            StartShop(Settings["WooCommerceKey"]);
        }

        // (Re)starts the database, empty; pooled connections to an earlier one are dropped.
        public void StartDatabase()
        {
            sqlServer = StartAndWait(Path.Combine(stubs, "sqlserver", "sqlserver.py") + " --port " + databasePort, databasePort);
            SqlConnection.ClearAllPools();
        }

        public void StopDatabase()
        {
            sqlServer.Kill();
            sqlServer.WaitForExit();
        }

        public static readonly string Orders = Path.Combine(tests, "orders.json");

        // (Re)starts the shop, which takes only the given consumer key, with the orders of the given file.
        public void StartShop(string key, string orders = null)
        {
            if (shop != null)
            {
                shop.Kill();
                shop.WaitForExit();
            }
            int port = new Uri(Settings["WooCommerceUrl"]).Port;
            shop = StartAndWait(Path.Combine(stubs, "shop", "shop.py") + " --port " + port + " --key " + key + " --secret " +
                Settings["WooCommerceSecret"] + " " + (orders ?? Orders), port);
        }

        static string TestsFolder([CallerFilePath] string path = "") => Path.GetDirectoryName(path);

        static Process StartAndWait(string arguments, int port)
        {
            var process = Process.Start(new ProcessStartInfo("python3", arguments) { UseShellExecute = false });
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Close();
                    return process;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new TimeoutException(arguments);
        }

        public void Dispose()
        {
            shop.Kill();
            sqlServer.Kill();
        }
    }
}
