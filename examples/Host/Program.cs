// Does the RUS2015 host program's part, which is not here: loads the ConnectWise plug-in,
// finds its IDatasource class and prints the phone records it reads.
// Usage: dotnet run --project examples/Host -- SETTINGS.json [PREVIEW_SIZE]

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BravaLor.Datasources.RUS2015.Interface;
using BravaLor.Datasources.RUS2015.Support;

namespace Host
{
    public class Program
    {
        private const int portion = 100;

        public static int Main(string[] args)
        {
            var assembly = Assembly.Load("BravaLor.Datasources.ConnectWise.RUS2015");
            // Takes the first concrete type that implements IDatasource, which must have a public
            // parameterless constructor for CreateInstance. Assembly.Load, First and
            // CreateInstance run before the try, so if the assembly or a suitable type is missing,
            // the exception leaves Main uncaught instead of returning 1.
            var type = assembly.GetTypes().First(t => typeof(IDatasource).IsAssignableFrom(t) && !t.IsAbstract);
            var datasource = (IDatasource)Activator.CreateInstance(type);

            datasource.OnLog += (sender, e) =>
            {
                // Debug messages are dropped. Log and progress output go to stderr, so stdout
                // carries only the endpoints, the header, the records and the count.
                if (e.Level != DatasourceLogLevel.Debug) Console.Error.WriteLine(e.Message);
            };
            datasource.OnProgressInfo += (sender, e) => Console.Error.WriteLine("{0}: {1}", e.Message, e.Progress);

            try
            {
                // The result of GetInfo is cast to a sequence of strings; if the cast fails, the
                // exception is caught below and Main returns 1.
                Console.WriteLine("Endpoints: " + string.Join(", ", (IEnumerable<string>)datasource.GetInfo(null)));
                // A missing SETTINGS argument gives an IndexOutOfRangeException, which is also
                // caught and gives exit code 1.
                datasource.Initialize(File.ReadAllText(args[0]), true);
                // ToList enumerates the fields once, so the header and every record line use the
                // same columns in the same order.
                var fields = datasource.AutoCreateFields().ToList();
                Console.WriteLine(string.Join("\t", fields.Select(f => f.FieldLabel)));

                var records = new List<object>();
                if (args.Length > 1)
                {
                    int previewSize = int.Parse(args[1]);
                    datasource.PrepareForPreview(previewSize);
                    // A preview reads one portion of previewSize records and does not check
                    // FinishedReading. An argument that is not a number makes int.Parse throw, and
                    // Main returns 1.
                    records.AddRange(datasource.ReadNextData(previewSize));
                }
                else
                {
                    datasource.PrepareForRead();
                    // Records are read in portions of 100 until the datasource sets
                    // FinishedReading.
                    while (!datasource.FinishedReading)
                    {
                        records.AddRange(datasource.ReadNextData(portion));
                    }
                }

                foreach (var record in records)
                {
                    // Each value comes from the record's property named by the field's Identifier.
                    // If no such property exists, GetProperty returns null and GetValue throws.
                    Console.WriteLine(string.Join("\t", fields.Select(f => record.GetType().GetProperty(f.Identifier).GetValue(record))));
                }
                Console.WriteLine("{0} records", records.Count);

                // FinalizeDatasource runs only after a successful read; when an exception is
                // caught, it is skipped.
                datasource.FinalizeDatasource();
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }
    }
}
