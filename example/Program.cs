// Does the host's part: initializes a TDatasourceZendesk with the settings file named on the command line, prints
// the field identifiers and then every row, tab-separated; log and progress messages go to standard error.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZentaRen;

if (args.Length != 1) {
    Console.Error.WriteLine("Usage: Example SETTINGS.json");
    return 2;
}
var datasource = new TDatasourceZendesk();
datasource.LogEvent += (aLevel, aMessage) => Console.Error.WriteLine(aLevel + ": " + aMessage);
datasource.ProgressInfoEvent += (aStatus, aCount, aTotal) => Console.Error.WriteLine(aStatus + ": " + aCount);
try {
    datasource.Initialize(File.ReadAllText(args[0]), true);
}
catch (Exception ex) {
    Console.Error.WriteLine("Settings error: " + ex.Message);
    return 2;
}
Console.WriteLine(string.Join("\t", datasource.Fields.Select(f => f.Identifier)));
bool more;
do {
    var rows = new List<string[]>();
    more = datasource.GetRows(100, rows);
    foreach (string[] row in rows) {
        Console.WriteLine(string.Join("\t", row));
    }
} while (more);
return datasource.Failed ? 1 : 0;
