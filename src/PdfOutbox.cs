/*
 * Collects PDF files from a per-instance folder and hands them out by content hash. The
 * constructor creates a fresh timestamped folder. List scans it, validates each PDF with Read and
 * rebuilds the id-to-path map, so Get finds only files seen by the latest List. Get rereads each
 * file and refuses it if its hash changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
class PdfOutbox
{
	public readonly string Folder;
	/// <summary>
	/// Maps a lowercase SHA-256 hex id to its path; every List call clears and refills it.
	/// </summary>
	readonly Dictionary<string, string> files = new Dictionary<string, string>();
	/// <summary>
	/// 8 * 1024 * 1024 bytes; Read rejects files above this or under 12 bytes.
	/// </summary>
	public const int Limit = 8388608;
	public PdfOutbox(string root)
	{
		// The random eight-hex suffix keeps outboxes created in the same second apart.
		Folder = Path.Combine(root, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
		Directory.CreateDirectory(Folder);
	}
	static byte[] Read(string path)
	{
		if((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)throw new IOException("Linked files are not shared");
		using(FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
		{
			if(stream.Length < 12 || stream.Length > Limit)throw new IOException("PDF must be under 8 MB");
			byte[] b = new byte[(int)stream.Length]; int at = 0;
			while(at < b.Length)
			{
				int n = stream.Read(b, at, b.Length - at); if(n == 0)throw new IOException("Incomplete PDF");
				at += n;
			}
			// A file must start with "%PDF-" and hold "%%EOF" in its last 2048 bytes; a 100-byte
			// file is searched whole.
			if(Encoding.ASCII.GetString(b, 0, 5) != "%PDF-" || !Encoding.ASCII.GetString(b, Math.Max(0, b.Length - 2048), Math.Min(2048, b.Length)).Contains("%%EOF"))throw new IOException("Incomplete PDF");
			return b;
		}
	}
	static string Id(byte[] bytes)
	{
		using(SHA256 sha = SHA256.Create()){return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();}
	}
	public object[] List()
	{
		files.Clear(); List<object> result = new List<object>();
		if((File.GetAttributes(Folder) & FileAttributes.ReparsePoint) != 0)return result.ToArray();
		string[] all = Directory.GetFiles(Folder, "*.pdf", SearchOption.TopDirectoryOnly);
		// Newest first, so the 20-item cap keeps recent files and duplicate content maps to its
		// newest copy.
		Array.Sort(all, delegate(string a, string b){return File.GetLastWriteTimeUtc(b).CompareTo(File.GetLastWriteTimeUtc(a));});
		foreach(string path in all)
		{
			if(result.Count == 20)break;
			try
			{
				if((DateTime.UtcNow - File.GetLastWriteTimeUtc(path)).TotalSeconds < 2)continue;
				byte[] b = Read(path); string id = Id(b);
				if(files.ContainsKey(id))continue;
				files[id] = path;
				result.Add(new Dictionary<string, object>{{"id", id}, {"name", Path.GetFileName(path)}, {"size", b.Length}});
			}catch(IOException){}catch(UnauthorizedAccessException){}
		}
		return result.ToArray();
	}
	public object Get(string id)
	{
		if((File.GetAttributes(Folder) & FileAttributes.ReparsePoint) != 0)throw new IOException("Report directory changed");
		string path; if(!files.TryGetValue(id, out path))throw new IOException("Report no longer available");
		byte[] b = Read(path); if(Id(b) != id)throw new IOException("Report changed; refresh the list");
		return new Dictionary<string, object>{{"content", Convert.ToBase64String(b)}, {"name", Path.GetFileName(path)}};
	}
}
