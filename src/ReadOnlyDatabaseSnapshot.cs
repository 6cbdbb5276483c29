/*
 * Copies a database file that another process may still be writing, opening it with ReadWrite and
 * Delete sharing. It refuses to copy onto itself or over an existing file. The copy is rejected if
 * the copied length differs from the source's starting length, or if the source's length or last
 * write time change while copying.
 */
using System;
using System.IO;
namespace TordaLio;
public static class ReadOnlyDatabaseSnapshot {
 public static void Copy(string source,string destination){if(string.Equals(Path.GetFullPath(source),Path.GetFullPath(destination),StringComparison.OrdinalIgnoreCase))throw new IOException("A database snapshot must have its own temporary location.");var file=new FileInfo(source);long expectedLength=file.Length;DateTime expectedWrite=file.LastWriteTimeUtc;using(var input=new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete,1048576,FileOptions.SequentialScan))using(var output=new FileStream(destination,FileMode.CreateNew,FileAccess.Write,FileShare.None,1048576,FileOptions.SequentialScan)){input.CopyTo(output,1048576);if(output.Length!=expectedLength)throw new IOException("The other player's database changed during import. Try syncing again when that player is idle.");}
  file.Refresh();if(file.Length!=expectedLength||file.LastWriteTimeUtc!=expectedWrite)throw new IOException("The other player's database changed during import. Try syncing again when that player is idle.");
 }
}
