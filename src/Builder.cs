/*
 * Verifies the user's disc and writes the converted disc into a new folder, reading an embedded
 * gzip-compressed resource as one forward-only record stream. Main takes the input path and output
 * root from the first two arguments or asks for them with dialogs, calls Build, and reports the
 * outcome as an exit code. Build consumes the patch in a fixed order: a hash of the whole raw
 * image, the data image with 9999 sectors of track 2 spliced between two patch blocks, a hash of
 * that image, nineteen audio track records, and finally the cue sheet bytes. All output goes into
 * a temporary sibling folder that only becomes the output once every step succeeds.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;

/// <summary>
/// Main executable entry point for the DraculaX-SS-V283 disc converter.
/// This file orchestrates the conversion of a KMCD3005 PCE disc into the
/// DraculaX-SS-V283 format using an embedded binary patch.
/// </summary>
internal class Builder
{
    /// <summary>
    /// Window title for all dialog/message boxes.
    /// </summary>
    private static string title = "DrataTo | Dracula X - Saturn V283";

    /// <summary>
    /// Computes a SHA256 hash of the given stream and returns it as a lowercase hex string.
    /// </summary>
    /// <param name="s">The stream to hash.</param>
    /// <returns>The lowercase hex string representation of the stream's SHA256 hash.</returns>
    private static string Hash(Stream s)
    {
        // Reads the stream to its end, so a caller that reads it again must reposition it first;
        // the dashed hex pairs become one 64-character lowercase string.
        using (var a = SHA256.Create())
        {
            return BitConverter.ToString(a.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
        }
    }

    /// <summary>
    /// Copies exactly the specified number of bytes from one stream to another.
    /// </summary>
    /// <param name="src">The source stream to read from.</param>
    /// <param name="dest">The destination stream to write to.</param>
    /// <param name="count">The exact number of bytes to copy.</param>
    /// <param name="b">A reusable buffer for copying.</param>
    private static void Copy(Stream src, Stream dest, int count, byte[] b)
    {
        // Loops because Read may return fewer bytes than asked; a zero read before count bytes
        // arrive means the source is too short and throws instead of leaving a short file.
        while (count > 0)
        {
            var a = src.Read(b, 0, Math.Min(count, b.Length));
            if (a == 0)
            {
                throw new EndOfStreamException();
            }

            dest.Write(b, 0, a);
            count -= a;
        }
    }

    /// <summary>
    /// Builds the DraculaX-SS-V283 output from the input PCE disc (CUE or single BIN/ISO).
    /// </summary>
    /// <param name="input">Path to the input CUE file or raw disc image.</param>
    /// <param name="root">Path to the output root directory.</param>
    /// <exception cref="IOException">If the output already exists or the disc doesn't match.</exception>
    /// <exception cref="InvalidDataException">If the input disc is not a valid KMCD3005 disc.</exception>
    private static void Build(string input, string root)
    {
        // The output name must not exist as a folder or a file, so an earlier result is never
        // overwritten.
        var o = Path.Combine(root, "DraculaX-SS-V283");
        if (Directory.Exists(o) || File.Exists(o))
        {
            throw new IOException("Output already exists. Select a different folder.");
        }

        // A .cue extension selects split-track mode parsed by Disc; any other file is one raw
        // image, and exactly one of d and i is non-null from here on.
        var cue = input.EndsWith(".cue", StringComparison.OrdinalIgnoreCase);
        var d = cue ? new Disc(input) : null;
        using (var i = cue ? null : File.OpenRead(input))
        using (Stream res = Assembly.GetExecutingAssembly().GetManifestResourceStream("Patch"))
        using (var patch = new BinaryReader(new GZipStream(res, CompressionMode.Decompress)))
        {
            // Patch records must be read in exactly this order because the gzip stream only reads
            // forward; the first record is the expected hash of a whole raw image.
            var original = patch.ReadString();
            // Raw images are checked by exact length and full hash up front, which leaves i at its
            // end; cue input is only verified after the data image is assembled.
            if (!cue && (i.Length != 518997024L || Hash(i) != original))
            {
                throw new InvalidDataException("For split tracks select the .cue, not a track BIN. Otherwise use a KMCD3005 raw image.");
            }

            var differ = false;
            // A unique temporary folder beside the output keeps partial files out of the final
            // name until the last step.
            var t = o + "." + Guid.NewGuid().ToString("N") + ".tmp";
            Directory.CreateDirectory(t);
            byte[] x;
            var tmp = Path.Combine(t, "draculax_ss.iso");
            FileStream f;
            int count;
            FileStream src;
            Stream p;
            int i2, j;
            int r;
            FileStream fs;
            int i3;
            int j2;
            int length;
            string expectedHash;
            FileStream b;
            FileStream k;
            try
            {
                x = new byte[131072];
                f = File.Create(tmp);
                try
                {
                    // The first length-prefixed block is the start of the output image, copied
                    // straight from the patch.
                    Copy(patch.BaseStream, f, patch.ReadInt32(), x);

                    // 9999 sectors; raw 2352-byte sectors skip the 16-byte Mode 1 sync header.
                    count = cue ? d.Tracks[2].Sector : 2352;
                    // Open checks that the cue's track 2 holds at least 9999 sectors of its size
                    // and positions the stream at its INDEX 01.
                    src = cue ? d.Tracks[2].Open(9999L * count, 2) : null;
                    try
                    {
                        p = cue ? src : i;
                        if (!cue)
                        {
                            // Reads from a raw image start at this fixed byte offset; the seek
                            // also undoes the end position left by hashing.
                            p.Position = 8620080L;
                        }

                        for (i2 = 0; i2 < 9999; i2++)
                        {
                            // Fills one whole sector before writing, since a single Read can
                            // return only part of it.
                            for (j = 0; j < count;)
                            {
                                r = p.Read(x, j, count - j);
                                if (r == 0)
                                {
                                    throw new EndOfStreamException("Incomplete track 02.");
                                }

                                j += r;
                            }

                            // Only 2048 bytes per sector go to the image; for a 2048-byte cue
                            // track the offset is 0, so the whole sector is kept.
                            f.Write(x, count == 2352 ? 16 : 0, 2048);
                        }
                    }
                    finally
                    {
                        src?.Dispose();
                    }

                    // The second block completes the image after the spliced sectors.
                    Copy(patch.BaseStream, f, patch.ReadInt32(), x);
                }
                finally
                {
                    // The image file must be closed before it is reopened for hashing.
                    f?.Dispose();
                }

                fs = File.OpenRead(tmp);
                try
                {
                    // Hashing the finished image against the next patch string verifies the track
                    // 2 sectors for both input kinds.
                    if (Hash(fs) != patch.ReadString())
                    {
                        throw new IOException("Track 02 does not match KMCD3005. Check your disc and CUE.");
                    }
                }
                finally
                {
                    fs?.Dispose();
                }

                // Disc tracks 3 to 21 become files 02 to 20; each record holds a raw-image offset,
                // a byte length and an expected hash, and all three are read even when one is
                // unused so the patch stays aligned.
                for (i3 = 2; i3 <= 20; i3++)
                {
                    j2 = patch.ReadInt32();
                    length = patch.ReadInt32();
                    expectedHash = patch.ReadString();
                    b = cue ? d.Tracks[i3 + 1].Open(length, i3 + 1) : null;
                    try
                    {
                        if (!cue)
                        {
                            // Raw input needs no per-track hash because the whole image already
                            // matched.
                            i.Position = j2;
                        }

                        // CreateNew fails instead of overwriting, and ReadWrite lets the copied
                        // track be reread for hashing.
                        k = new FileStream(Path.Combine(t, i3.ToString("00") + "_cdda.bin"), FileMode.CreateNew, FileAccess.ReadWrite);
                        try
                        {
                            Copy(cue ? b : i, k, length, x);
                            if (cue)
                            {
                                // Rewinding makes the hash cover exactly the bytes just written; a
                                // mismatch only sets differ, so every track is written before the
                                // decision.
                                k.Position = 0;
                                if (Hash(k) != expectedHash)
                                {
                                    differ = true;
                                }
                            }
                        }
                        finally
                        {
                            k?.Dispose();
                        }
                    }
                    finally
                    {
                        b?.Dispose();
                    }
                }

                // Without an interactive session, or when run with arguments, a mismatch fails at
                // once; otherwise the user is asked with No as the default, and only Yes keeps the
                // user's audio.
                if (differ && (!Environment.UserInteractive || Environment.GetCommandLineArgs().Length > 1 || MessageBox.Show("Audio differs from the reference rip. Check your CUE and tracks. Continue with your own audio?", title, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) != DialogResult.Yes))
                {
                    throw new InvalidDataException("Audio verification failed. Check your CUE and BIN files.");
                }

                // The last record is the cue sheet for the new disc, written byte for byte.
                File.WriteAllBytes(Path.Combine(t, "draculax_ss.cue"), patch.ReadBytes(patch.ReadInt32()));
                // Renaming the temporary folder is the only step that publishes a result.
                Directory.Move(t, o);
            }
            finally
            {
                // On any failure the temporary folder and its partial files are removed; after a
                // successful move it no longer exists, so nothing is deleted.
                if (Directory.Exists(t))
                {
                    Directory.Delete(t, true);
                }
            }
        }
    }

    /// <summary>
    /// Windows Forms file and folder dialogs need a single-threaded apartment.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // No arguments means interactive mode: dialogs collect the paths and message boxes report
        // results, while with arguments errors go to standard error.
        var i = args.Length == 0;
        try
        {
            if (i)
            {
                Application.EnableVisualStyles();
                using (var f = new OpenFileDialog())
                {
                    f.Title = title + " | Select PCE CUE for split tracks, or a single raw disc";
                    f.Filter = "KMCD3005 |*.cue;*.iso;*.bin|CUE (split BIN tracks)|*.cue|Raw image|*.iso;*.bin";
                    using (var o = new FolderBrowserDialog())
                    {
                        o.Description = "Select destination for DraculaX-SS-V283 (600 MB free)";
                        // Cancelling either dialog returns exit code 2, distinct from 1 for a
                        // failure and 0 for success.
                        if (f.ShowDialog() != DialogResult.OK || o.ShowDialog() != DialogResult.OK) return 2;
                        args = new[] { f.FileName, o.SelectedPath };
                    }
                }
            }

            Build(args[0], args[1]);
            if (i)
            {
                MessageBox.Show("Done. Open draculax_ss.cue in the new DraculaX-SS-V283 folder.", title);
            }

            return 0;
        }
        catch (Exception e)
        {
            if (i) MessageBox.Show(e.Message, title); else Console.Error.WriteLine(e.Message);
            return 1;
        }
    }
}
