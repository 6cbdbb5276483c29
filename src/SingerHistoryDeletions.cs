/*
 * A case-insensitive set of deleted singer names, loaded from a JSON array at construction and
 * saved by Add through a .tmp file moved over the target. If loading failed, the error is kept and
 * Add throws instead of writing, so an unreadable file is not replaced by a partial list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
namespace TordaLio;
public sealed class SingerHistoryDeletions {
 readonly string path;readonly HashSet<string> names;readonly string error;
 public SingerHistoryDeletions(string path){
  this.path=path;names=new(StringComparer.OrdinalIgnoreCase);
  try{if(File.Exists(path))names.UnionWith(JsonSerializer.Deserialize<string[]>(File.ReadAllText(path))??Array.Empty<string>());}
  catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or JsonException){error=ex.Message;}
 }
 public bool Contains(string name)=>names.Contains(name.Trim());
 public void Add(IEnumerable<string> deleted){
  if(error!=null)throw new IOException("Saved history deletions could not be read: "+error);
  var next=new HashSet<string>(names,StringComparer.OrdinalIgnoreCase);next.UnionWith(deleted);
  Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);File.WriteAllText(path+".tmp",JsonSerializer.Serialize(next));File.Move(path+".tmp",path,true);names.UnionWith(next);
 }
}
