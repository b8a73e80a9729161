/*
 * Stores feedback reports as one JSON file per report in a FeedbackReports folder under the given
 * root, each tagged with the product name. Save checks the kind and message, writes a .tmp file
 * and then renames it to .json, so Read's *.json scan only sees finished files. Read loads every
 * file named by a GUID, rejects content that does not match its file name or product, and returns
 * the reports newest first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace Productivity
{
    internal sealed class SuiteFeedback
    {
        private readonly string folder;
        private readonly string app;
        internal readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        internal SuiteFeedback(string root, string product)
        {
            folder = Path.Combine(root, "FeedbackReports");
            app = product;
        }

        internal Report Save(string kind, string name, string message)
        {
            // Only the kinds "issue" and "recommendation" pass, and a blank message fails here
            // before any folder or file is created.
            if ((kind != "issue" && kind != "recommendation") || string.IsNullOrWhiteSpace(message))
                throw new InvalidDataException("Write your feedback first.");
            Directory.CreateDirectory(folder);
            var report = new Report
            {
                id = Guid.NewGuid().ToString("D"),
                app = app,
                kind = kind,
                name = (name ?? "").Trim(),
                message = message.Trim(),
                at = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture)
            };
            var target = Path.Combine(folder, report.id);
            // CreateNew throws if the file already exists rather than overwriting it.
            using (var w = new StreamWriter(new FileStream(target + ".tmp", FileMode.CreateNew, FileAccess.Write, FileShare.None)))
                w.Write(Json.Serialize(report));
            File.Move(target + ".tmp", target + ".json");
            return report;
        }

        internal List<Report> Read()
        {
            var items = new List<Report>();
            Directory.CreateDirectory(folder);
            foreach (var file in Directory.EnumerateFiles(folder, "*.json"))
            {
                Guid id;
                // Files whose name is not a hyphenated GUID are skipped without error.
                if (!Guid.TryParseExact(Path.GetFileNameWithoutExtension(file), "D", out id)) continue;
                // Reparse points such as symbolic links are skipped rather than followed.
                if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) continue;
                var report = Json.Deserialize<Report>(File.ReadAllText(file));
                // A single mismatched file (another product, no message, or an id differing from
                // its file name) fails the whole read instead of being skipped.
                if (report == null || report.app != app || report.message == null || id.ToString("D") != report.id)
                    throw new InvalidDataException("A saved report is unreadable.");
                items.Add(report);
            }
            // The timestamp is fixed-width UTC text, so ordinal comparison of y against x sorts
            // newest first: "…:12.500Z" comes before "…:09.000Z".
            items.Sort((x, y) => String.CompareOrdinal(y.at, x.at));
            return items;
        }

        internal sealed class Report
        {
            public string id, app, kind, name, message, at;
            public override string ToString()
            {
                // Any kind other than "recommendation" displays as "Issue", and the name segment
                // is left out when the name is empty.
                return (kind == "recommendation" ? "Recommendation" : "Issue") + (String.IsNullOrEmpty(name) ? "" : " · " + name) + " · " + at;
            }
        }
    }
}
