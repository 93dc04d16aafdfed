/*
 * Tests the PDF outbox on a new temp folder for each test instance. Files are written with
 * backdated write times, which set how long each one has stood untouched. The checks cover which
 * files List offers, in what order and how many. They also check that Get serves a listed report
 * only while it matches the latest List.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

public class PdfOutboxTests {
    private readonly PdfOutbox outbox = new PdfOutbox(Path.Combine(Path.GetTempPath(), "outbox-test-" + Guid.NewGuid().ToString("N")));

    /// <summary>
    /// Gives the smallest file with both the %PDF header and the %%EOF trailer.
    /// </summary>
    private static byte[] Pdf(string body) { return Encoding.ASCII.GetBytes("%PDF-1.4\n" + body + "\n%%EOF\n"); }

    private string Save(string name, byte[] content, int secondsAgo) {
        string path = Path.Combine(outbox.Folder, name);
        File.WriteAllBytes(path, content);
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddSeconds(-secondsAgo));
        return path;
    }

    private List<string> Listed(string field) {
        List<string> values = new List<string>();
        foreach (Dictionary<string, object> report in outbox.List()) values.Add((string)report[field]);
        return values;
    }

    [Fact]
    public void ListOffersSettledCompletePdfsOnceEachNewestFirst() {
        Save("old.pdf", Pdf("same"), 60);
        Save("copy.pdf", Pdf("same"), 30);
        Save("new.pdf", Pdf("other"), 10);
        Save("fresh.pdf", Pdf("just written"), 0);
        Save("partial.pdf", Encoding.ASCII.GetBytes("%PDF-1.4\nstill being written"), 10);
        Save("text.pdf", Encoding.ASCII.GetBytes("plain text\n%%EOF\n"), 10);
        Save("tiny.pdf", Encoding.ASCII.GetBytes("%PDF-%%EOF"), 10);
        // One body larger than PdfOutbox.Limit, so only its size keeps it out.
        Save("huge.pdf", Pdf(new string(' ', PdfOutbox.Limit)), 10);
        string outside = Path.Combine(Path.GetTempPath(), "outbox-outside-" + Guid.NewGuid().ToString("N") + ".pdf");
        File.WriteAllBytes(outside, Pdf("outside"));
        string link = Path.Combine(outbox.Folder, "link.pdf");
        // touch -h backdates the link itself, so only its pointing outside the folder can keep it
        // out.
        Process.Start("sh", "-c \"ln -s " + outside + " " + link + " && touch -h -d '1 minute ago' " + link + "\"").WaitForExit();
        // old.pdf has the same content as copy.pdf and only the newer copy is listed. Fresh,
        // partial, text, tiny, huge and link are left out, and new (10 s) comes before copy (30
        // s).
        Assert.Equal(new[] { "new.pdf", "copy.pdf" }, Listed("name"));

        File.Delete(Path.Combine(outbox.Folder, "huge.pdf"));
        for (int i = 0; i < 25; i++) Save("r" + i + ".pdf", Pdf("report " + i), 100 + i);
        List<string> names = Listed("name");
        Assert.Equal(20, names.Count);
        // The cap is 20 entries: new, copy and r0 to r17 (aged 100 to 117 s) make 20, so r18 to
        // r24 fall off.
        Assert.Equal("r17.pdf", names[19]);
    }

    [Fact]
    public void GetServesOnlyUnchangedReportsOfTheLatestList() {
        string first = Save("first.pdf", Pdf("first"), 20);
        string id = Listed("id")[0];
        Assert.Equal(Convert.ToBase64String(Pdf("first")), ((Dictionary<string, object>)outbox.Get(id))["content"]);

        // Changed since the list.
        File.WriteAllBytes(first, Pdf("replaced"));
        // Get refuses the id once the file's bytes no longer match what was listed.
        Assert.Throws<IOException>(delegate { outbox.Get(id); });
        // Restored, but just written, so the latest list leaves it out.
        File.WriteAllBytes(first, Pdf("first"));
        Assert.Empty(Listed("id"));
        // The restored bytes do not bring the id back, since Get only serves ids from the latest
        // List.
        Assert.Throws<IOException>(delegate { outbox.Get(id); });
    }
}
