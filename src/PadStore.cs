/*
 * Keeps the notes document in notes.json inside one directory. Read returns an empty document when
 * the file is missing; otherwise it parses strict UTF-8, validates the result, and wraps any
 * failure in InvalidDataException without touching the file. Write validates first, then
 * AtomicWrite puts the bytes in a temporary file in the same folder and swaps it in, keeping the
 * old content as notes.previous.json. SelfTest runs these paths against a new empty folder using
 * synthetic data.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using Productivity;

internal class PadStore
{
    /// <summary>
    /// The length limit is raised so large documents serialize; SelfTest checks this with a
    /// 2,200,000-character note.
    /// </summary>
    public static readonly JavaScriptSerializer Json = MakeSerializer();
    public readonly string DirectoryPath;
    public string NotesPath { get { return Path.Combine(DirectoryPath, "notes.json"); } }

    private static JavaScriptSerializer MakeSerializer()
    {
        return new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    }

    public PadStore(string directory)
    {
        // The path is resolved once, so NotesPath stays fixed even if the current directory
        // changes later.
        DirectoryPath = Path.GetFullPath(directory);
        Directory.CreateDirectory(DirectoryPath);
    }

    public object Read()
    {
        if (!File.Exists(NotesPath)) return new { notes = new object[0], categories = new object[0] };
        object value;
        try
        {
            // The throwing UTF-8 decoder rejects invalid byte sequences instead of substituting
            // characters, so corrupt bytes count as damage.
            value = Json.DeserializeObject(File.ReadAllText(NotesPath, new UTF8Encoding(false, true)));
            Validate(value);
        }
        catch (Exception ex)
        {
            throw new InvalidDataException("Pad's notes file could not be read. It has been kept unchanged at " + NotesPath, ex);
        }
        return value;
    }

    public void Write(object value)
    {
        // An invalid document throws here, before any file is touched.
        Validate(value);
        string backup = Path.Combine(DirectoryPath, "notes.previous.json");
        AtomicWrite(NotesPath, new UTF8Encoding(false).GetBytes(Json.Serialize(value)), backup);
    }

    /// <summary>
    /// Accepts either a bare list of notes or an object with "notes" and optional "categories".
    /// Each category needs a string id and name. Each note needs a non-empty string id and a string
    /// body, and ids must be unique: two notes with id "x" make the second Add return false, and
    /// the method throws.
    /// </summary>
    public static void Validate(object value)
    {
        IList notes = value as IList;
        Dictionary<string, object> root = value as Dictionary<string, object>;
        if (root != null)
        {
            object raw;
            // A missing or non-list "notes" leaves notes null, and the check below then throws.
            notes = root.TryGetValue("notes", out raw) ? raw as IList : null;
            if (root.TryGetValue("categories", out raw))
            {
                IList categories = raw as IList;
                if (categories == null) throw new InvalidDataException("The category list is not valid.");
                foreach (object item in categories)
                {
                    var category = item as Dictionary<string, object>;
                    object id, name;
                    if (category == null || !category.TryGetValue("id", out id) || !(id is string) || !category.TryGetValue("name", out name) || !(name is string))
                        throw new InvalidDataException("A saved category is not valid.");
                }
            }
        }
        if (notes == null) throw new InvalidDataException("The saved note list is not valid.");
        var identifiers = new HashSet<string>();
        foreach (object item in notes)
        {
            var note = item as Dictionary<string, object>;
            object id, body;
            if (note == null || !note.TryGetValue("id", out id) || !(id is string) || string.IsNullOrEmpty((string)id) || !note.TryGetValue("body", out body) || !(body is string) || !identifiers.Add((string)id))
                throw new InvalidDataException("A saved note is not valid. The previous notes have been preserved.");
        }
    }

    public static void AtomicWrite(string target, byte[] bytes, string backup)
    {
        string full = Path.GetFullPath(target);
        string directory = Path.GetDirectoryName(full);
        if (!Directory.Exists(directory)) throw new DirectoryNotFoundException("The selected folder is not available.");
        // The temporary file shares the target's folder so the swap stays on one volume, and the
        // GUID name avoids collisions.
        string temporary = Path.Combine(directory, ".pad-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            // WriteThrough with Flush(true) pushes the bytes to disk before the swap, so the
            // target is never left half written.
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.WriteThrough))
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
            // File.Replace moves the old target to the backup path and the temporary file into
            // place; the first save has no target, so a plain move is used.
            // Mono's File.Replace ignores sharing, so opening the target unshared first refuses
            // the save with IOException while another handle holds it, as Windows does.
            if (File.Exists(full)) { File.Open(full, FileMode.Open, FileAccess.Read, FileShare.None).Dispose(); File.Replace(temporary, full, backup); } else File.Move(temporary, full);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    public static int SelfTest(string directory)
    {
        string root = Path.GetFullPath(directory);
        // A non-empty folder is refused, so existing data is never overwritten by the test.
        if (Directory.Exists(root) && Directory.GetFileSystemEntries(root).Length > 0) throw new IOException("Use a new empty self-test folder.");
        var store = new PadStore(root);
        string synthetic = new string('a', 2200000);
        object first = Json.DeserializeObject("{\"notes\":[{\"id\":\"synthetic\",\"body\":\"first\"}],\"categories\":[]}");
        store.Write(first);
        object second = Json.DeserializeObject(Json.Serialize(new { notes = new[] { new { id = "synthetic", body = synthetic } }, categories = new object[0] }));
        // The second save replaces the first, so the backup must now contain "first".
        store.Write(second);
        if (File.ReadAllText(Path.Combine(root, "notes.previous.json")).IndexOf("first", StringComparison.Ordinal) < 0) throw new Exception("Previous save was not retained.");
        string before = File.ReadAllText(store.NotesPath);
        bool failed = false;
        // The open handle shares only reading, so the test expects the third save to fail with
        // IOException and the file text to remain unchanged.
        using (var exclusive = new FileStream(store.NotesPath, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            try { store.Write(first); }
            catch (IOException) { failed = true; }
        }
        if (!failed || File.ReadAllText(store.NotesPath) != before) throw new Exception("A failed save did not preserve the existing notes.");
        // Non-JSON content must make Read throw InvalidDataException while leaving the file
        // exactly as written.
        File.WriteAllText(store.NotesPath, "damaged synthetic content");
        bool detected = false;
        try { store.Read(); } catch (InvalidDataException) { detected = true; }
        if (!detected || File.ReadAllText(store.NotesPath) != "damaged synthetic content") throw new Exception("Damaged notes were not preserved.");
        File.WriteAllText(Path.Combine(root, "self-test.json"), "{\"ok\":true,\"largeJsonCharacters\":2200000,\"atomicFailurePreserved\":true,\"damagedLibraryPreserved\":true,\"userDataUsed\":false}");
        return 0;
    }
}
