/*
 * Parses a cue sheet for a 22-track disc into each track's file, sector size and byte range,
 * rejecting anything outside the expected layout. The constructor walks the sheet line by line,
 * with FILE, TRACK and INDEX lines updating the current file and track, then a second pass closes
 * each track's range using the next track when both share a file. Builder later calls Track.Open
 * to get a stream at a track's INDEX 01 after the requested length is checked against that range.
 * Every rule violation throws InvalidDataException with a message for the user.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Parses a CUE sheet for a KMCD3005 PCE disc and provides track access.
/// This class is used by the main Builder to read the SS tracks
/// from the input disc/CUE.
/// </summary>
internal sealed class Disc
{
    /// <summary>
    /// Represents a single track in the CUE sheet with its position and size info.
    /// </summary>
    internal sealed class Track
    {
        internal string Path;
        /// <summary>
        /// Bytes per sector, 2048 or 2352, taken from the TRACK mode and used to turn INDEX times
        /// into byte offsets.
        /// </summary>
        internal int Sector;
        /// <summary>
        /// Exclusive end byte in Path: the file length, unless the next track shares the file.
        /// </summary>
        internal long End;
        /// <summary>
        /// Stays -1 until INDEX 01 sets it; Gap likewise until INDEX 00.
        /// </summary>
        internal long Start = -1;
        internal long Gap = -1;

        /// <summary>
        /// Opens the backing file for this track and positions the stream at the track start.
        /// </summary>
        internal FileStream Open(long bytes, int number)
        {
            // Checks the parsed range and then the actual file size, so a file that shrank after
            // parsing still fails before any copy.
            if (Start < 0 || bytes > End - Start)
            {
                throw new InvalidDataException("Track " + number + " is too short. Check INDEX 01 and the BIN files.");
            }

            var stream = File.OpenRead(Path);
            if (stream.Length < Start + bytes)
            {
                stream.Dispose();
                throw new EndOfStreamException("Short track " + number);
            }

            stream.Position = Start;
            return stream;
        }
    }

    private static readonly Regex FileLine = new Regex("^FILE\\s+(?:\"([^\"]+)\"|(\\S+))\\s+BINARY$", RegexOptions.IgnoreCase);
    private static readonly Regex TrackLine = new Regex("^TRACK\\s+(\\d{1,2})\\s+(AUDIO|MODE1/2352|MODE1/2048)$", RegexOptions.IgnoreCase);
    private static readonly Regex IndexLine = new Regex("^INDEX\\s+(\\d{1,2})\\s+(\\d{1,3}):(\\d{2}):(\\d{2})$", RegexOptions.IgnoreCase);

    /// <summary>
    /// Indexed by track number 1 to 22; slot 0 stays null.
    /// </summary>
    internal readonly Track[] Tracks = new Track[23];

    internal Disc(string path)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(path));
        string file = null; Track track = null; int n = 0; long length = 0;
        foreach (var line in ReadSheet(path).Split('\n'))
        {
            // Trim also drops the carriage return left by splitting CRLF text on '\n'.
            var text = line.Trim();
            if (text.Length == 0) continue;
            // Dispatches on the first word only; lines with any other first word are ignored.
            switch (text.Split(new[] { ' ', '\t' }, 2)[0].ToUpperInvariant())
            {
                case "FILE":
                    var mf = FileLine.Match(text);
                    Check(mf.Success, "Only BINARY files are supported. Use original CUE + BIN, not WAV/MP3.");
                    var name = mf.Groups[1].Success ? mf.Groups[1].Value : mf.Groups[2].Value;
                    // A plain file name with a .bin or .iso extension has no path separators, so
                    // it always resolves inside the cue's folder.
                    Check(name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && Regex.IsMatch(name, "\\.(bin|iso)$", RegexOptions.IgnoreCase), "Keep the original BIN files beside the CUE.");
                    file = Path.Combine(folder, name);
                    Check(File.Exists(file), "Missing track file: " + name);
                    length = new FileInfo(file).Length;
                    // Clearing track makes INDEX lines before the next TRACK fail.
                    track = null;
                    break;
                case "TRACK":
                    var mt = TrackLine.Match(text);
                    n++;
                    // Tracks must appear after a FILE line and be numbered 1, 2, 3 and so on in
                    // order, with no gaps.
                    Check(file != null && mt.Success && n <= 22 && int.Parse(mt.Groups[1].Value) == n, "Expected tracks 01-22 in order (KMCD3005).");
                    var mode = mt.Groups[2].Value.ToUpperInvariant();
                    // Tracks 2 and 22 must be data and all others audio.
                    Check((mode == "AUDIO") == (n != 2 && n != 22), "Unexpected track mode for track " + n);
                    var size = mode == "MODE1/2048" ? 2048 : 2352;
                    // The file must hold a whole number of sectors.
                    Check(length % size == 0, "Invalid sector size: " + file);
                    Tracks[n] = track = new Track { Path = file, Sector = size, End = length };
                    break;
                case "INDEX":
                    var mi = IndexLine.Match(text);
                    Check(track != null && mi.Success, "Invalid INDEX on track " + n);
                    int index = int.Parse(mi.Groups[1].Value), minutes = int.Parse(mi.Groups[2].Value), seconds = int.Parse(mi.Groups[3].Value), frames = int.Parse(mi.Groups[4].Value);
                    Check(seconds < 60 && frames < 75, "Invalid CUE time on track " + n);
                    // MSF becomes frames at 75 per second, then bytes: 00:02:00 on a 2352-byte
                    // track gives (2 * 75) * 2352 = 352800.
                    long offset = ((minutes * 60L + seconds) * 75 + frames) * track.Sector;
                    if (index == 0) { Check(track.Start < 0 && track.Gap < 0, "Invalid INDEX 00"); track.Gap = offset; }
                    // INDEX 01 must not precede INDEX 00 and must lie inside the file; with no
                    // INDEX 00, Gap stays -1 and any start passes.
                    if (index == 1) { Check(track.Start < 0 && offset >= track.Gap && offset < length, "Invalid INDEX 01 on track " + n); track.Start = offset; }
                    break;
            }
        }

        Check(n == 22, "KMCD3005 requires a 22-track CUE. Select the original PCE disc.");
        for (int i = 1; i <= 22; i++)
        {
            var current = Tracks[i];
            Check(current.Start >= 0, "Missing INDEX 01 on track " + i);
            if (i < 22 && string.Equals(current.Path, Tracks[i + 1].Path, StringComparison.OrdinalIgnoreCase))
            {
                var next = Tracks[i + 1];
                Check(current.Sector == next.Sector, "Different sector sizes in one file.");
                // A track sharing its file with the next ends where the next one's INDEX 00, or
                // else INDEX 01, begins; for example a next Gap of 1000000 sets End to 1000000.
                current.End = next.Gap >= 0 ? next.Gap : next.Start;
            }
            Check(current.End > current.Start, "Overlapping or missing track " + i);
        }
    }

    private static void Check(bool ok, string message)
    {
        if (!ok) throw new InvalidDataException(message);
    }

    private static string ReadSheet(string path)
    {
        // Sheets of 1 MiB or more are refused before reading.
        Check(new FileInfo(path).Length < 1L << 20, "CUE too large.");
        // Strict UTF-8 throws on invalid bytes, and the text is then reread with the system's
        // default ANSI code page.
        try { return File.ReadAllText(path, new UTF8Encoding(false, true)); }
        catch (DecoderFallbackException) { return File.ReadAllText(path, Encoding.Default); }
    }
}
