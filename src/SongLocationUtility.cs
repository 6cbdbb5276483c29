/*
 * Imports a karaoke catalog and past requests from an Access database, and plays karaoke audio
 * with changeable key and tempo. The database is copied to a per-import temp folder, and a
 * PowerShell bridge script reads that copy and writes a tab-separated export. The export is parsed
 * into songs and history rows, which can be saved to and reloaded from a JSON cache under local
 * app data. Playback runs the file through a pitch/tempo processor behind a lock shared with every
 * setter. Position comes from a stopwatch scaled by tempo, and the stopwatch is rebased on each
 * tempo change or seek.
 */
using NAudio.Wave;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace TordaLio;

/// <summary>One person's request, together with the songbook song it refers to.</summary>
public sealed class SingerHistorySong
{
   public SingerHistorySong(int keyChange, bool multiplex, string songName, string artist, string discId,
      int count, string location, string playableFilePath)
   {
      KeyChange = keyChange;
      Multiplex = multiplex;
      SongName = songName;
      Artist = artist;
      DiscId = discId;
      Count = count;
      Location = location;
      PlayableFilePath = playableFilePath;
   }

   public int KeyChange { get; }
   /// <summary>
   /// Defaults to 100 (normal speed) and can only be set in an object initializer; TempoText
   /// renders 85 as "85%".
   /// </summary>
   public int TempoPercent { get; init; } = 100;
   public string TempoText => $"{TempoPercent}%";
   /// <summary>
   /// Unlike the other values, Multiplex stays settable after construction.
   /// </summary>
   public bool Multiplex { get; set; }
   public string SongName { get; }
   public string Artist { get; }
   public string DiscId { get; }
   public int Count { get; }
   public string Location { get; }
   public string PlayableFilePath { get; }
}

public static class IntegrationPaths
{
   /// <summary>
   /// Resolves to the current user's local application data folder, which the JSON cache path is
   /// built under.
   /// </summary>
   public static readonly string Root =
      System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
}

/// <summary>One stored karaoke queue request.</summary>
public sealed record KaraokeHistoryEntry(
   string Singer,
   string SongTitle,
   string SongArtist,
   string Year,
   int KeyChange,
   bool Multiplex,
   string SongPath)
{
   /// <summary>
   /// Defaults to 100, like SingerHistorySong.TempoPercent, unless an initializer sets it.
   /// </summary>
   public int TempoPercent { get; init; } = 100;

   /// <summary>True when this row came from the song library rather than the queue history.</summary>
   public bool IsSongLibraryEntry { get; init; }
}

/// <summary>Songs and queue rows imported from JustKaraoke's Access collection.</summary>
public sealed record JustKaraokeImport(
   IReadOnlyList<Song> Songs,
   IReadOnlyList<KaraokeHistoryEntry> History);

public static class JustKaraokeRepository
{
   /// <summary>
   /// Used when ImportReadOnly is called without a path.
   /// </summary>
   public const string DefaultDatabasePath = @"C:\JSTFiles\collections.mdb";

   private static string CachePath =>
      Path.Combine(IntegrationPaths.Root, "TordaLio", "just-karaoke-catalog.json");

   /// <summary>
   /// Returns null when there is no cache file, or when reading or parsing fails with an I/O,
   /// access or JSON error. Other exceptions still propagate, and a file holding JSON null also
   /// yields null.
   /// </summary>
   public static JustKaraokeImport? TryLoadCachedImport()
   {
      try
      {
         if (!File.Exists(CachePath)) return null;
         return JsonSerializer.Deserialize<JustKaraokeImport>(File.ReadAllText(CachePath));
      }
      catch (Exception ex) when (
         ex is IOException or UnauthorizedAccessException or JsonException)
      {
         return null;
      }
   }

   /// <summary>
   /// Writes to a ".tmp" sibling and then moves it over the cache with overwrite. A failed write
   /// therefore leaves the previous cache file untouched.
   /// </summary>
   public static void SaveCachedImport(JustKaraokeImport import)
   {
      Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
      string tempPath = CachePath + ".tmp";
      File.WriteAllText(tempPath, JsonSerializer.Serialize(import));
      File.Move(tempPath, CachePath, true);
   }

   /// <summary>
   /// Imports all songs and stored requests without changing JustKaraoke's own catalog or queue.
   /// The database is read from a temporary copy.
   /// </summary>
   public static JustKaraokeImport ImportReadOnly(string databasePath = DefaultDatabasePath)
   {
      if (!File.Exists(databasePath)) throw new FileNotFoundException(
         "JustKaraoke's collections database was not found.", databasePath);

      // A GUID in "N" format (32 hex digits, no dashes) gives each import its own folder, so
      // concurrent imports do not share files.
      string workDirectory = Path.Combine(
         Path.GetTempPath(), "TordaLio", Guid.NewGuid().ToString("N"));
      string exportPath = Path.Combine(workDirectory, "catalog.tsv");
      string databaseCopyPath = Path.Combine(workDirectory, Path.GetFileName(databasePath));
      Directory.CreateDirectory(workDirectory);
      try
      {
         // The bridge only ever sees the copy, and both its input and its export live in the
         // folder deleted below.
         ReadOnlyDatabaseSnapshot.Copy(databasePath, databaseCopyPath);
         RunBridge(databaseCopyPath, exportPath);
         return ReadExport(exportPath);
      }
      finally
      {
         // Cleanup failures are swallowed so they neither hide the returned import nor replace an
         // exception already in flight.
         try { Directory.Delete(workDirectory, true); }
         catch (IOException) { }
         catch (UnauthorizedAccessException) { }
      }
   }

   /// <summary>
   /// JustKaraoke's database is read through 32-bit providers, so the bridge script runs in the
   /// 32-bit Windows PowerShell on 64-bit systems.  The paths are inserted into the script as
   /// quoted PowerShell literals.
   /// </summary>
   private static void RunBridge(string databasePath, string outputPath)
   {
      string windowsDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
      // On 64-bit Windows the 32-bit PowerShell lives under SysWOW64; on 32-bit Windows, System32
      // already holds it.
      string powershellPath = Path.Combine(
         windowsDirectory, Environment.Is64BitOperatingSystem ? "SysWOW64" : "System32",
         "WindowsPowerShell", "v1.0", "powershell.exe");
      string bridgePath = Path.Combine(AppContext.BaseDirectory, "JustKaraokeBridge.ps1");
      if (!File.Exists(bridgePath)) throw new FileNotFoundException(
         "The JustKaraoke database reader is missing from the app folder.", bridgePath);

      // The script is sent to PowerShell through its standard input.
      string script = File.ReadAllText(bridgePath, System.Text.Encoding.UTF8)
         .Replace("__DATABASE_PATH__", ToPowerShellLiteral(databasePath), StringComparison.Ordinal)
         .Replace("__OUTPUT_PATH__", ToPowerShellLiteral(outputPath), StringComparison.Ordinal);

      var start = new ProcessStartInfo(powershellPath)
      {
         Arguments = "-NoLogo -NoProfile -NonInteractive -Command -",
         UseShellExecute = false,
         RedirectStandardInput = true,
         RedirectStandardOutput = true,
         RedirectStandardError = true,
         CreateNoWindow = true,
         StandardInputEncoding = System.Text.Encoding.UTF8,
         StandardOutputEncoding = System.Text.Encoding.UTF8,
         StandardErrorEncoding = System.Text.Encoding.UTF8
      };
      using Process? process = Process.Start(start);
      if (process == null) throw new InvalidOperationException(
         "Could not start the 32-bit JustKaraoke database reader.");
      process.StandardInput.WriteLine(script);
      // The extra empty line ends any multi-line statement at the script's end, and closing the
      // stream signals end of input.
      process.StandardInput.WriteLine();
      process.StandardInput.Close();
      // Both pipes are drained asynchronously before waiting, so a full output or error buffer
      // cannot stall the child process.
      Task<string> outputRead = process.StandardOutput.ReadToEndAsync();
      Task<string> errorRead = process.StandardError.ReadToEndAsync();
      // The wait is 300000 ms, or five minutes. On timeout the whole process tree is killed before
      // throwing.
      if (!process.WaitForExit(300000))
      {
         process.Kill(true);
         throw new TimeoutException("JustKaraoke catalog import took longer than five minutes.");
      }
      string output = outputRead.GetAwaiter().GetResult();
      string error = errorRead.GetAwaiter().GetResult();
      // A nonzero exit reports the trimmed error text. If that is blank, it reports the exit code
      // followed by any standard output.
      if (process.ExitCode != 0) throw new InvalidOperationException(
         string.IsNullOrWhiteSpace(error) ? $"JustKaraoke reader exited with code {process.ExitCode}. {output}".Trim() : error.Trim());
   }

   // PowerShell also treats the typographic single quotes as quote characters.
   private static string ToPowerShellLiteral(string value) => "'" + value
      .Replace("'", "''")
      .Replace("\u2018", "\u2018\u2018")
      .Replace("\u2019", "\u2019\u2019")
      .Replace("\u201A", "\u201A\u201A")
      .Replace("\u201B", "\u201B\u201B") + "'";

   /// <summary>
   /// Rows starting "S" need exactly five fields (title, artist, year, path). Rows starting "H"
   /// need exactly eight (singer, title, artist, year, key, multiplex, path). Any other line is
   /// skipped.
   /// </summary>
   private static JustKaraokeImport ReadExport(string exportPath)
   {
      if (!File.Exists(exportPath)) throw new InvalidOperationException(
         "The JustKaraoke reader completed without producing an export.");

      var songs = new List<Song>();
      var history = new List<KaraokeHistoryEntry>();
      foreach (string line in File.ReadLines(exportPath, System.Text.Encoding.UTF8))
      {
         string[] fields = line.Split('\t');
         if (fields.Length < 2) continue;
         if (fields[0] == "S" && fields.Length == 5)
         {
            string songName = fields[1];
            string artist = fields[2];
            string year = fields[3];
            string songPath = fields[4];
            // A song row with both title and artist empty is dropped; one of the two is enough to
            // keep it.
            if (songName.Length > 0 || artist.Length > 0)
            {
               songs.Add(new Song(songName, artist, GetMediaType(songPath), songPath, year));
            }
         }
         else if (fields[0] == "H" && fields.Length == 8)
         {
            // A key that is not an integer becomes 0, and multiplex is true only for the exact
            // text "1".
            history.Add(new KaraokeHistoryEntry(
               fields[1], fields[2], fields[3], fields[4],
               int.TryParse(fields[5], out int key) ? key : 0, fields[6] == "1", fields[7]));
         }
      }
      return new JustKaraokeImport(songs, history);
   }

   private static string Decode(string value) =>
      System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(value));

   /// <summary>
   /// The extension is compared in lower case, so "Song.ZIP" gives "MP3+G ZIP" and a path without
   /// an extension gives "Karaoke".
   /// </summary>
   private static string GetMediaType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
   {
      ".mp4" or ".avi" or ".mpg" or ".wmv" or ".dat" or ".mpeg" => "Video",
      ".zip" => "MP3+G ZIP", ".cdg" or ".mp3" => "MP3+G", _ => "Karaoke"
   };
}

/// <summary>
/// Plays a karaoke audio file with adjustable key and tempo.  The playback position is
/// tracked by a clock scaled by the current tempo.
/// </summary>
internal sealed class KaraokeAudio : IDisposable
{
   /// <summary>
   /// Serializes every read from the output thread with the same gate used by volume, key, tempo
   /// and seek changes. The processor and reader are therefore never read mid-change.
   /// </summary>
   private sealed class LockedProvider : IWaveProvider
   {
      private readonly object _gate;
      private readonly IWaveProvider _source;

      public LockedProvider(object gate, IWaveProvider source)
      {
         _gate = gate; _source = source;
      }

      public WaveFormat WaveFormat => _source.WaveFormat;

      public int Read(byte[] buffer, int offset, int count)
      {
         lock (_gate) return _source.Read(buffer, offset, count);
      }
   }

   private readonly object _gate = new();
   private readonly System.Diagnostics.Stopwatch _clock = new();
   private readonly AudioFileReader _reader;
   private readonly PitchSampleProvider _processor;
   private WaveOutEvent? _output;
   private double _tempo = 1.0;
   private TimeSpan _anchor;
   private bool _disposed;

   public event EventHandler? Ended;
   public event EventHandler<string>? Failed;

   public KaraokeAudio(string path, int key, double speed)
   {
      // Files under 128 bytes are rejected before any reader is opened.
      if (new FileInfo(path).Length < 128) throw new InvalidDataException(
         "This karaoke audio file is incomplete.");
      _reader = new AudioFileReader(path);
      _processor = new PitchSampleProvider(_reader)
      {
         PitchSemiTones = key, Tempo = speed
      };
      _tempo = speed;
      // If the output device cannot be created, the already opened reader is disposed before
      // rethrowing.
      try { _output = CreateOutput(); }
      catch { _reader.Dispose(); throw; }
   }

   private WaveOutEvent CreateOutput()
   {
      // Uses 120 ms of latency split across three buffers.
      var device = new WaveOutEvent { DesiredLatency = 120, NumberOfBuffers = 3 };
      try
      {
         device.Init(new LockedProvider(_gate, _processor.ToWaveProvider()));
      }
      catch { device.Dispose(); throw; }
      device.PlaybackStopped += (_, e) =>
      {
         // Events from a device that Seek has replaced, or raised after Dispose, are ignored.
         if (_disposed || _output != device) return;
         _clock.Stop();
         if (e.Exception != null) Failed?.Invoke(this, e.Exception.Message);
         else { _anchor = Duration; _clock.Reset(); Ended?.Invoke(this, EventArgs.Empty); }
      };
      return device;
   }

   public TimeSpan Duration => _reader.TotalTime;
   public TimeSpan Position
   {
      get
      {
         // Wall time is scaled by tempo: with a 30 s anchor and 10 s elapsed at tempo 1.5,
         // Position is 45 s, capped at Duration.
         TimeSpan elapsed = TimeSpan.FromSeconds(
            _clock.Elapsed.TotalSeconds * _tempo);
         return TimeSpan.FromSeconds(Math.Min(
            Duration.TotalSeconds, _anchor.TotalSeconds + elapsed.TotalSeconds));
      }
   }
   /// <summary>
   /// Reflects the clock, which Play, Pause, Seek and the end handler keep in step with the device.
   /// </summary>
   public bool IsPlaying => _clock.IsRunning;
   public float Volume { set { lock (_gate) _reader.Volume = value; } }

   public void Play() { _output!.Play(); _clock.Start(); }
   public void Pause() { _clock.Stop(); _output!.Pause(); }
   public void SetKey(int key) { lock (_gate) _processor.PitchSemiTones = key; }
   public void SetTempo(double speed)
   {
      // The position is captured at the old tempo first, so time already played keeps its old
      // scale. The clock then restarts from zero and stays stopped if the device is not playing.
      _anchor = Position;
      _clock.Restart();
      if (_output!.PlaybackState != PlaybackState.Playing) _clock.Stop();
      _tempo = speed;
      lock (_gate) _processor.Tempo = speed;
   }
   public void Seek(TimeSpan position)
   {
      bool wasPlaying = IsPlaying;
      _clock.Stop();
      WaveOutEvent old = _output!;
      // Clearing the field before stopping makes the old device's PlaybackStopped handler see a
      // different device, so it raises neither Ended nor Failed.
      _output = null;
      old.Stop(); old.Dispose();
      // The reader is repositioned and the processor's buffered samples are cleared under the
      // lock, so no stale audio plays after the jump.
      lock (_gate) { _reader.CurrentTime = position; _processor.Clear(); }
      _output = CreateOutput();
      _anchor = position;
      _clock.Reset();
      if (wasPlaying) Play();
   }
   public void Dispose()
   {
      // The flag is set first so that stopping the device below does not raise Ended or Failed.
      _disposed = true;
      _clock.Stop();
      // A Seek whose new device failed to open leaves no output, but the reader is still closed.
      _output?.Stop();
      _output?.Dispose();
      _reader.Dispose();
   }
}

/// <summary>A matched karaoke file, and whether artist and title were swapped in the match.</summary>
public sealed record KaraokeSongFileMatch(string FilePath, bool ArtistAndTitleWereReversed);
