/*
 * Pad's start: maps the typed commands read, write, self-test and feedback onto PadStore and
 * SuiteFeedback. The messages that these classes throw for the user (InvalidDataException and
 * IOException) go to standard error with exit code 1; missing or unknown arguments print the
 * usage line with exit code 2.
 */
using System;
using System.IO;
using Productivity;

internal static class Program
{
    private static int Main(string[] args)
    {
        string command = args.Length > 1 ? args[0] : "";
        try
        {
            if (command == "read" && args.Length == 2) Console.WriteLine(PadStore.Json.Serialize(new PadStore(args[1]).Read()));
            else if (command == "write" && args.Length == 3) new PadStore(args[1]).Write(PadStore.Json.DeserializeObject(File.ReadAllText(args[2])));
            else if (command == "self-test" && args.Length == 2) return PadStore.SelfTest(args[1]);
            else if (command == "feedback" && args.Length == 5) Console.WriteLine(new SuiteFeedback(args[1], "Pad").Save(args[2], args[3], args[4]));
            else if (command == "feedback" && args.Length == 2) foreach (var report in new SuiteFeedback(args[1], "Pad").Read()) Console.WriteLine(report);
            else
            {
                Console.Error.WriteLine("Usage: Pad read FOLDER | write FOLDER FILE | self-test FOLDER | feedback FOLDER [KIND NAME MESSAGE]");
                return 2;
            }
        }
        catch (Exception ex) when (ex is InvalidDataException || ex is IOException)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
        return 0;
    }
}
