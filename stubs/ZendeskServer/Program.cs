// Starts the Zendesk stand-in: ZendeskServer DATA.json PORT CERTIFICATE.pem
using System;
using System.IO;
using Microsoft.Extensions.Hosting;
using ZendeskServer;

if (args.Length != 3) {
    Console.Error.WriteLine("Usage: ZendeskServer DATA.json PORT CERTIFICATE.pem");
    return 2;
}
new TZendeskServer(File.ReadAllText(args[0])).Start(int.Parse(args[1]), args[2]).WaitForShutdown();
return 0;
