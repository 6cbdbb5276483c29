/*
 * Persisted show state: the singers and the filler songs already played, both held as
 * case-insensitive sets. Save writes a .tmp file, moves it over the target, then copies the result
 * to a .last-good backup. Load tries the main file and then that backup, returning null if neither
 * reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace TordaLio;
public sealed class ShowSession {
 public HashSet<string> Singers{get;set;}=new(StringComparer.OrdinalIgnoreCase);
 public HashSet<string> PlayedFiller{get;set;}=new(StringComparer.OrdinalIgnoreCase);
 public static ShowSession Load(string path){
  foreach(string candidate in new[]{path,path+".last-good"}){
    try{
     if(!File.Exists(candidate))continue;
     var loaded=JsonSerializer.Deserialize<ShowSession>(File.ReadAllText(candidate));
     if(loaded==null)continue;
     // Sets read from JSON may lack the case-insensitive comparer or be null, so both are rebuilt.
     loaded.Singers=new HashSet<string>(loaded.Singers??new(),StringComparer.OrdinalIgnoreCase);
     loaded.PlayedFiller=new HashSet<string>(loaded.PlayedFiller??new(),StringComparer.OrdinalIgnoreCase);
     return loaded;
    }catch(Exception ex) when(ex is IOException or JsonException or UnauthorizedAccessException) {}
   }
  return null;
 }
 public void Save(string path){
   Directory.CreateDirectory(Path.GetDirectoryName(path)!);
   string temporary=path+".tmp";File.WriteAllText(temporary,JsonSerializer.Serialize(this));File.Move(temporary,path,true);File.Copy(path,path+".last-good",true);
 }
 // Prefer ARTIST + TITLE. This prevents switching between MP3 and MP4 from
 // being treated as a different song; the exact path is only a fallback for
 // files whose embedded text metadata has not been scanned.
 public static string SongIdentity(string title,string artist,string path){
  static string Clean(string value)=>Regex.Replace(value.Trim(),@"\s+"," ").ToUpperInvariant();
  if(!string.IsNullOrWhiteSpace(title))return "SONG:"+Clean(title)+"\u001F"+Clean(artist);
  return "PATH:"+Path.GetFullPath(path).ToUpperInvariant();
 }
 public bool WasPlayed(string title,string artist,string path)=>PlayedFiller.Contains(SongIdentity(title,artist,path))||PlayedFiller.Contains("PATH:"+Path.GetFullPath(path));
 public void MarkPlayed(string title,string artist,string path){PlayedFiller.Add(SongIdentity(title,artist,path));PlayedFiller.Add("PATH:"+Path.GetFullPath(path));}
}
