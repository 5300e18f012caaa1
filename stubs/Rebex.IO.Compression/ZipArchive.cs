// Stand-in for Rebex.IO.Compression (a paid, licensed package that is not to be used here):
// the zip archive members the code calls, handing on to System.IO.Compression.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Rebex.IO.Compression
{
	public class ZipArchive : IEnumerable<ZipItem>, IDisposable
	{
		readonly System.IO.Compression.ZipArchive zip;

		public ZipArchive(string path)
		{
			zip = System.IO.Compression.ZipFile.OpenRead(path);
		}

		public bool FileExists(string path) => zip.GetEntry(path) != null;

		public IEnumerable<ZipItem> GetItems() => zip.Entries.Where(e => !e.FullName.EndsWith("/")).Select(e => new ZipItem(e));

		public IEnumerator<ZipItem> GetEnumerator() => GetItems().GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

		public void Dispose() => zip.Dispose();
	}

	public class ZipItem
	{
		readonly System.IO.Compression.ZipArchiveEntry entry;

		internal ZipItem(System.IO.Compression.ZipArchiveEntry entry) { this.entry = entry; }

		public string Name => entry.Name;
		public long Length => entry.Length;
		public Stream Open() => entry.Open();
		public override string ToString() => entry.FullName;
	}
}
