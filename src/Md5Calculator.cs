/*
 * Rewrites a semicolon-separated report in place, adding an MD5 digest for each listed file that
 * exists. The report is read into a map keyed by number, and each existing file is hashed into a
 * second map. Missing files are reported through a callback. The report is then overwritten with
 * "number;path;md5" lines. Both maps are cleared at the start of every Calculate call, so one
 * instance can be reused across reports.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Welletec.Pilot.Converter.FilesCopy
{
    class Md5Calculator
    {
        private readonly Dictionary<int, string> _lines = new Dictionary<int, string>();
        private readonly Dictionary<int, FileInfo> _newlines = new Dictionary<int, FileInfo>();

        public void Calculate(string reportPath, Action<string> fileCalculatedAction, Action<string> failedCalculateFileAction)
        {
            _lines.Clear();
            _newlines.Clear();
            LoadManualReport(reportPath);

            foreach (var line in _lines)
            {
                var filename = line.Value;
                if (File.Exists(filename))
                {
                    var md5 = FileHelper.ComputeMd5(filename);
                    _newlines.Add(line.Key, new FileInfo(filename, md5));                    
                }
                else
                {
                    failedCalculateFileAction.Invoke(filename);
                }
            }

            // The report is overwritten only after all hashing has finished. Entries for missing
            // files are not written back, so they disappear from the report.
            using (var sw = new StreamWriter(reportPath))
            {                
                foreach (var fileInfo in _newlines)
                {
                    fileCalculatedAction.Invoke(fileInfo.Value.Filename);
                    sw.WriteLine($"{fileInfo.Key};{fileInfo.Value.Filename};{fileInfo.Value.Md5}");
                }
            }            
        }

        private void LoadManualReport(string filename)
        {
            var lines = File.ReadAllLines(filename);
            foreach (var line in lines)
            {
                var pos = line.IndexOf(';');
                if (pos != -1)
                {
                    var num = line.Substring(0, pos);
                    var path = line.Substring(pos + 1);
                    if (int.TryParse(num, out var number))
                    {
                        // A duplicate number keeps the last path, and lines with no semicolon or
                        // with a non-integer before it are skipped. For example, "7;C:\a.dwg" maps
                        // 7 to C:\a.dwg.
                        _lines[number] = path;
                    }
                }
            }
        }
    }

    class FileInfo
    {
        public FileInfo(string filename, string md5)
        {
            Filename = filename;
            Md5 = md5;
        }

        public string Filename { get; }
        public string Md5 { get; }
    }
}
