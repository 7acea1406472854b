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
        using (var sha = SHA256.Create())
        {
            return BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
        }
    }

    /// <summary>
    /// Copies exactly the specified number of bytes from one stream to another.
    /// </summary>
    /// <param name="src">The source stream to read from.</param>
    /// <param name="dest">The destination stream to write to.</param>
    /// <param name="count">The exact number of bytes to copy.</param>
    /// <param name="buffer">A reusable buffer for copying.</param>
    private static void Copy(Stream src, Stream dest, int count, byte[] buffer)
    {
        // Loops because Read may return fewer bytes than asked; a zero read before count bytes
        // arrive means the source is too short and throws instead of leaving a short file.
        while (count > 0)
        {
            var read = src.Read(buffer, 0, Math.Min(count, buffer.Length));
            if (read == 0)
            {
                throw new EndOfStreamException();
            }

            dest.Write(buffer, 0, read);
            count -= read;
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
        var output = Path.Combine(root, "DraculaX-SS-V283");
        if (Directory.Exists(output) || File.Exists(output))
        {
            throw new IOException("Output already exists. Select a different folder.");
        }

        // A .cue extension selects split-track mode parsed by Disc; any other file is one raw
        // image, and exactly one of disc and raw is non-null from here on.
        var cue = input.EndsWith(".cue", StringComparison.OrdinalIgnoreCase);
        var disc = cue ? new Disc(input) : null;
        using (var raw = cue ? null : File.OpenRead(input))
        using (Stream res = Assembly.GetExecutingAssembly().GetManifestResourceStream("Patch"))
        using (var patch = new BinaryReader(new GZipStream(res, CompressionMode.Decompress)))
        {
            // Patch records must be read in exactly this order because the gzip stream only reads
            // forward; the first record is the expected hash of a whole raw image.
            var original = patch.ReadString();
            // Raw images are checked by exact length and full hash up front, which leaves raw at
            // its end; cue input is only verified after the data image is assembled.
            if (!cue && (raw.Length != 518997024L || Hash(raw) != original))
            {
                throw new InvalidDataException("For split tracks select the .cue, not a track BIN. Otherwise use a KMCD3005 raw image.");
            }

            var differ = false;
            // A unique temporary folder beside the output keeps partial files out of the final
            // name until the last step.
            var temp = output + "." + Guid.NewGuid().ToString("N") + ".tmp";
            Directory.CreateDirectory(temp);
            var iso = Path.Combine(temp, "draculax_ss.iso");
            try
            {
                var buffer = new byte[131072];
                var image = File.Create(iso);
                try
                {
                    // The first length-prefixed block is the start of the output image, copied
                    // straight from the patch.
                    Copy(patch.BaseStream, image, patch.ReadInt32(), buffer);

                    // 9999 sectors; raw 2352-byte sectors skip the 16-byte Mode 1 sync header.
                    var sector = cue ? disc.Tracks[2].Sector : 2352;
                    // Open checks that the cue's track 2 holds at least 9999 sectors of its size
                    // and positions the stream at its INDEX 01.
                    var track2 = cue ? disc.Tracks[2].Open(9999L * sector, 2) : null;
                    try
                    {
                        Stream source = cue ? track2 : raw;
                        if (!cue)
                        {
                            // Reads from a raw image start at this fixed byte offset; the seek
                            // also undoes the end position left by hashing.
                            source.Position = 8620080L;
                        }

                        for (var n = 0; n < 9999; n++)
                        {
                            // Fills one whole sector before writing, since a single Read can
                            // return only part of it.
                            for (var filled = 0; filled < sector;)
                            {
                                var read = source.Read(buffer, filled, sector - filled);
                                if (read == 0)
                                {
                                    throw new EndOfStreamException("Incomplete track 02.");
                                }

                                filled += read;
                            }

                            // Only 2048 bytes per sector go to the image; for a 2048-byte cue
                            // track the offset is 0, so the whole sector is kept.
                            image.Write(buffer, sector == 2352 ? 16 : 0, 2048);
                        }
                    }
                    finally
                    {
                        track2?.Dispose();
                    }

                    // The second block completes the image after the spliced sectors.
                    Copy(patch.BaseStream, image, patch.ReadInt32(), buffer);
                }
                finally
                {
                    // The image file must be closed before it is reopened for hashing.
                    image?.Dispose();
                }

                var finished = File.OpenRead(iso);
                try
                {
                    // Hashing the finished image against the next patch string verifies the track
                    // 2 sectors for both input kinds.
                    if (Hash(finished) != patch.ReadString())
                    {
                        throw new IOException("Track 02 does not match KMCD3005. Check your disc and CUE.");
                    }
                }
                finally
                {
                    finished?.Dispose();
                }

                // Disc tracks 3 to 21 become files 02 to 20; each record holds a raw-image offset,
                // a byte length and an expected hash, and all three are read even when one is
                // unused so the patch stays aligned.
                for (var number = 2; number <= 20; number++)
                {
                    var offset = patch.ReadInt32();
                    var length = patch.ReadInt32();
                    var expectedHash = patch.ReadString();
                    var track = cue ? disc.Tracks[number + 1].Open(length, number + 1) : null;
                    try
                    {
                        if (!cue)
                        {
                            // Raw input needs no per-track hash because the whole image already
                            // matched.
                            raw.Position = offset;
                        }

                        // CreateNew fails instead of overwriting, and ReadWrite lets the copied
                        // track be reread for hashing.
                        var copy = new FileStream(Path.Combine(temp, number.ToString("00") + "_cdda.bin"), FileMode.CreateNew, FileAccess.ReadWrite);
                        try
                        {
                            Copy(cue ? track : raw, copy, length, buffer);
                            if (cue)
                            {
                                // Rewinding makes the hash cover exactly the bytes just written; a
                                // mismatch only sets differ, so every track is written before the
                                // decision.
                                copy.Position = 0;
                                if (Hash(copy) != expectedHash)
                                {
                                    differ = true;
                                }
                            }
                        }
                        finally
                        {
                            copy?.Dispose();
                        }
                    }
                    finally
                    {
                        track?.Dispose();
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
                File.WriteAllBytes(Path.Combine(temp, "draculax_ss.cue"), patch.ReadBytes(patch.ReadInt32()));
                // Renaming the temporary folder is the only step that publishes a result.
                Directory.Move(temp, output);
            }
            finally
            {
                // On any failure the temporary folder and its partial files are removed; after a
                // successful move it no longer exists, so nothing is deleted.
                if (Directory.Exists(temp))
                {
                    Directory.Delete(temp, true);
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
        var interactive = args.Length == 0;
        try
        {
            if (interactive)
            {
                Application.EnableVisualStyles();
                using (var open = new OpenFileDialog())
                {
                    open.Title = title + " | Select PCE CUE for split tracks, or a single raw disc";
                    open.Filter = "KMCD3005 |*.cue;*.iso;*.bin|CUE (split BIN tracks)|*.cue|Raw image|*.iso;*.bin";
                    using (var folder = new FolderBrowserDialog())
                    {
                        folder.Description = "Select destination for DraculaX-SS-V283 (600 MB free)";
                        // Cancelling either dialog returns exit code 2, distinct from 1 for a
                        // failure and 0 for success.
                        if (open.ShowDialog() != DialogResult.OK || folder.ShowDialog() != DialogResult.OK) return 2;
                        args = new[] { open.FileName, folder.SelectedPath };
                    }
                }
            }

            Build(args[0], args[1]);
            if (interactive)
            {
                MessageBox.Show("Done. Open draculax_ss.cue in the new DraculaX-SS-V283 folder.", title);
            }

            return 0;
        }
        catch (Exception e)
        {
            if (interactive) MessageBox.Show(e.Message, title); else Console.Error.WriteLine(e.Message);
            return 1;
        }
    }
}
