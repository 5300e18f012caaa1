// Stand-in for WinSCP's .NET assembly (not served, and it drives WinSCP.exe, which runs only on Windows):
// the SFTP members the code calls, handing on to SSH.NET.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Renci.SshNet;

namespace WinSCP
{
	public enum Protocol { Sftp }
	public enum OverwriteMode { Overwrite }
	public enum TransferMode { Binary, Ascii }

	public sealed class SessionOptions
	{
		public string HostName { get; set; }
		public int PortNumber { get; set; }
		public string UserName { get; set; }
		public string Password { get; set; }
		public Protocol Protocol { get; set; }
		public string SshHostKeyFingerprint { get; set; }
		public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(15);
	}

	public sealed class TransferOptions
	{
		public OverwriteMode OverwriteMode { get; set; }
		public bool PreserveTimestamp { get; set; }
		public TransferMode TransferMode { get; set; }
	}

	public sealed class RemoteFileInfo
	{
		public string Name { get; internal set; }
		public string FullName { get; internal set; }
		public bool IsDirectory { get; internal set; }
		public DateTime LastWriteTime { get; internal set; }
		public long Length { get; internal set; }
	}

	public sealed class RemoteDirectoryInfo
	{
		public IEnumerable<RemoteFileInfo> Files { get; internal set; }
	}

	public sealed class Session : IDisposable
	{
		SftpClient client;

		public string SessionLogPath { get; set; }
		public TimeSpan Timeout { get; set; } = TimeSpan.FromMinutes(1);

		public void Open(SessionOptions options)
		{
			var info = new ConnectionInfo(options.HostName, options.PortNumber == 0 ? 22 : options.PortNumber, options.UserName,
				new PasswordAuthenticationMethod(options.UserName, options.Password)) { Timeout = options.Timeout };
			client = new SftpClient(info) { OperationTimeout = Timeout };
			// WinSCP's SHA-256 form, "ssh-ed25519 255 <base64>=": the key only is trusted whose checksum that is
			client.HostKeyReceived += (s, e) => e.CanTrust = options.SshHostKeyFingerprint?.Split(' ').Last().TrimEnd('=') == e.FingerPrintSHA256;
			WriteLog($"open sftp://{options.UserName}@{options.HostName}");
			client.Connect();
		}

		public RemoteDirectoryInfo ListDirectory(string path)
		{
			WriteLog($"list {path}");
			return new RemoteDirectoryInfo
			{
				Files = client.ListDirectory(path).Select(f => new RemoteFileInfo
				{
					Name = f.Name, FullName = f.FullName, IsDirectory = f.IsDirectory, LastWriteTime = f.LastWriteTime, Length = f.Length
				}).ToList()
			};
		}

		/// <summary>
		/// WinSCP's GetFiles takes a remote mask that may hold wildcards and returns a
		/// TransferOperationResult. This stub instead copies exactly one remote file to the file at
		/// localPath, returns nothing, and ignores TransferMode and OverwriteMode; File.Create
		/// always overwrites.
		/// </summary>
		public void GetFiles(string remotePath, string localPath, bool remove, TransferOptions options)
		{
			WriteLog($"get {remotePath} {localPath}");
			using (var local = File.Create(localPath))
				client.DownloadFile(remotePath, local);
			if (options.PreserveTimestamp)
				File.SetLastWriteTime(localPath, client.GetLastWriteTime(remotePath));
			if (remove)
				client.DeleteFile(remotePath);
		}

		public void MoveFile(string sourcePath, string targetPath)
		{
			WriteLog($"mv {sourcePath} {targetPath}");
			client.RenameFile(sourcePath, targetPath);
		}

		void WriteLog(string line)
		{
			if (!string.IsNullOrEmpty(SessionLogPath))
				File.AppendAllText(SessionLogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
		}

		public void Dispose() => client?.Dispose();
	}
}
