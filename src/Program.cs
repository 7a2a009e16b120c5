/*
 * Console entry point with two modes. When "md5" is among the arguments, it checks that the second
 * argument names an existing report and runs Md5Calculator over it, echoing each hashed or missing
 * file to the console and the log. Otherwise it expects exactly a report path and an archive
 * directory, both of which must exist. It then streams the XML report and copies each file
 * element's "lf" source to its "pf" path under the archive root, creating directories as needed.
 * Logging is configured from log4net.config through the assembly attribute.
 */
using log4net;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

[assembly: log4net.Config.XmlConfigurator(ConfigFile = "log4net.config")]

namespace Welletec.Pilot.Converter.FilesCopy
{
    class Program
    {
        private static readonly ILog Logger = LogManager.GetLogger("Logger");

        internal static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                ShowHelp();
                return;
            }

            // Help matches whole arguments exactly, so "?" or "help" in any position takes
            // precedence over both modes.
            if (args.Contains("?") || args.Contains("help"))
            {
                ShowHelp();
                return;
            }

            if (args.Contains("md5"))
            {
                if (args.Length < 2)
                {
                    Console.WriteLine("Синтаксическая ошибка. Для получения информации об использовании выпоните команду Converter.FilesCopy ?");
                    return;
                }

                // The report path is always read from the second argument, wherever "md5" appears.
                // For example, "md5 report.txt" uses report.txt.
                var path = args[1];
                if (!File.Exists(path))
                {
                    Console.WriteLine("Файл отчета не найден.");
                    return;
                }

                var md5utl = new Md5Calculator();
                md5utl.Calculate(path,
                    s => {
                        Console.WriteLine("Считаю файл: " + s);
                        Logger.InfoFormat("Считаю файл: " + s);
                    }, 
                    s => { Console.WriteLine("Файл " + s + " не найден");
                        Logger.ErrorFormat("Файл " + s + " не найден");
                    });
                return;
            }

            // Copy mode needs exactly two arguments, with the report first and the archive root
            // second.
            if (args.Length != 2)
            {
                Console.WriteLine("Синтаксическая ошибка. Для получения информации об использовании выпоните команду Converter.FilesCopy ?");
                return;
            }
            
            var reportFilename = args[0];
            if (!File.Exists(reportFilename))
            {
                Console.WriteLine("Файл отчета не найден.");
                return;
            }

            var rootFileArchivePath = args[1];
            if (!Directory.Exists(rootFileArchivePath))
            {
                Console.WriteLine("Директория файлового архива не найдена.");
                return;
            }

            ProcessReport(reportFilename, rootFileArchivePath);

            Console.WriteLine("Готово!");
            Console.WriteLine("Для выхода нажмите любую клавишу.");
            // Waits for a key so the console window stays open; md5 mode returns earlier and does
            // not wait.
            Console.ReadKey();
        }

        private static void ShowHelp()
        {
            var sb = new StringBuilder();
            sb.AppendLine(@"");
            sb.AppendLine(@"Программа копирования файлов из файлового архива ЛОЦМАН в файловый архи Pilot.");
            sb.AppendLine(@"");
            sb.AppendLine(@"Использование: Converter.FileCopy <report filename> <file archive path>");
            sb.AppendLine(@"");
            sb.AppendLine(@" <report filename>       Путь к файлу-отчету конвертации файлов.");
            sb.AppendLine(@" <file archive path>     Путь к файловому архиву Pilot.");
            sb.AppendLine(@"");
            
            sb.AppendLine(@"");
            sb.AppendLine(@"Расчитать MD5 для файлов");
            sb.AppendLine(@"Использование: Converter.FileCopy md5 <report filename>");
            sb.AppendLine(@"");
            sb.AppendLine(@" <report filename>       Путь к файлу-отчету конвертации файлов.");

            Console.Write(sb.ToString());
        }

        internal static void ProcessReport(string reportFilename, string rootFileArchivePath)
        {
            using (var reader = XmlReader.Create(reportFilename))
            {
                // Moves onto the root element and then into its children, so the root is never
                // treated as a file.
                reader.MoveToContent();
                reader.Read();

                // Read descends into child nodes, so file elements are found at any nesting depth,
                // not only directly under the root.
                while (!reader.EOF)
                {
                    if (reader.NodeType == XmlNodeType.Element && reader.Name == "file")
                    {
                        // ReadFrom consumes the whole element and leaves the reader on the node
                        // after it, which the loop looks at without another Read.
                        if (XNode.ReadFrom(reader) is XElement el)
                        {
                            try
                            {
                                var lfAttr = el.Attributes().FirstOrDefault(a => a.Name == "lf");
                                // An element without lf or pf is skipped silently. The reader has
                                // already moved past it, so continue does not stall the loop.
                                if (lfAttr == null) continue;
                                var lf = lfAttr.Value;


                                var pfAttr = el.Attributes().FirstOrDefault(a => a.Name == "pf");
                                if (pfAttr == null) continue;
                                // pf is relative to the archive root, so root D:\Archive and pf
                                // "12\a.dwg" give D:\Archive\12\a.dwg. A rooted pf replaces the
                                // root entirely, as Path.Combine does.
                                var pf = Path.Combine(rootFileArchivePath, pfAttr.Value);

                                var pfDirectory = Path.GetDirectoryName(pf);
                                if (pfDirectory != null && !Directory.Exists(pfDirectory))
                                {
                                    Directory.CreateDirectory(pfDirectory);
                                }

                                Console.WriteLine("Копирую файл: " + lf);
                                // Overwrite is enabled, so rerunning the copy replaces files
                                // already in the archive instead of failing.
                                File.Copy(lf, pf, true);
                                Logger.InfoFormat("Copy " + lf + " to " + pf);
                            }
                            catch (Exception e)
                            {
                                // Any failure, such as a missing source or an access error, is
                                // printed and logged with the element's XML, and the loop then
                                // continues with the next node.
                                Console.WriteLine(e.Message);
                                Logger.Error(e);
                                Logger.Debug(el.ToString());
                            }                            
                        }
                    }
                    else
                    {
                        reader.Read();
                    }
                }
            }
        }
    }
}
