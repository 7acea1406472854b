/*
 * Stand-in for the original 22-track disc and for the patch that Builder embeds, neither of which
 * can be had. Given a folder, it writes the stand-in disc as one raw image (Disc.bin), the same
 * bytes as split tracks beside Disc.cue, and patch.gz, the patch that matches that disc, with the
 * same bytes on every run. Every byte follows from its sector's number and every hash in the patch
 * is computed from the bytes written.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

public static class StandIn
{
    public const int Raw = 2352, Sectors = 220662, Gap = 150, Data = 9999, Head = 16 * 2048, Tail = 8 * 2048;

    /// <summary>
    /// INDEX 01 sector of tracks 1 to 22; tracks 2 to 22 start Gap sectors earlier, at INDEX 00.
    /// </summary>
    public static readonly int[] Start = new int[23];

    static StandIn()
    {
        // Track 2's INDEX 01 lies at byte 8,620,080; it holds 10,000 sectors and each audio track
        // a few hundred, so track 22 fills the rest of the image.
        Start[2] = 3665;
        Start[3] = Start[2] + 10000 + Gap;
        for (var t = 4; t <= 22; t++) Start[t] = Start[t - 1] + 300 + 7 * t + Gap;
    }

    private static bool IsData(int t) => t == 2 || t == 22;

    private static string Hex(IncrementalHash h) => Convert.ToHexString(h.GetHashAndReset()).ToLowerInvariant();

    public static void Main(string[] args) => Write(args[0]);

    public static void Write(string folder)
    {
        Directory.CreateDirectory(folder);
        var b = new byte[Raw];
        var whole = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var image = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var audio = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var audioHashes = new string[23];
        var cue = new StringBuilder();
        image.AppendData(new byte[Head]);
        using (var raw = File.Create(Path.Combine(folder, "Disc.bin")))
        {
            FileStream split = null;
            for (int n = 0, t = 0; n < Sectors; n++)
            {
                // A new split file begins at the next track's INDEX 00.
                if (t < 22 && n == (t == 0 ? 0 : Start[t + 1] - Gap))
                {
                    if (t >= 3) audioHashes[t] = Hex(audio);
                    t++;
                    split?.Dispose();
                    var name = $"Disc (Track {t:00}).bin";
                    split = File.Create(Path.Combine(folder, name));
                    cue.Append($"FILE \"{name}\" BINARY\r\n  TRACK {t:00} {(IsData(t) ? "MODE1/2352" : "AUDIO")}\r\n");
                    cue.Append(t == 1 ? "    INDEX 01 00:00:00\r\n" : "    INDEX 00 00:00:00\r\n    INDEX 01 00:02:00\r\n");
                }

                Fill(n, IsData(t), b);
                raw.Write(b);
                split.Write(b);
                whole.AppendData(b);
                if (t == 2 && n >= Start[2] && n < Start[2] + Data) image.AppendData(b, 16, 2048);
                if (t >= 3 && t <= 21 && n >= Start[t]) audio.AppendData(b);
            }

            split.Dispose();
        }

        File.WriteAllText(Path.Combine(folder, "Disc.cue"), cue.ToString());
        image.AppendData(new byte[Tail]);
        using (var w = new BinaryWriter(new GZipStream(File.Create(Path.Combine(folder, "patch.gz")), CompressionLevel.SmallestSize)))
        {
            w.Write(Hex(whole));
            w.Write(Head);
            w.Write(new byte[Head]);
            w.Write(Tail);
            w.Write(new byte[Tail]);
            w.Write(Hex(image));
            var sheet = new StringBuilder("FILE \"draculax_ss.iso\" BINARY\r\n  TRACK 01 MODE1/2048\r\n    INDEX 01 00:00:00\r\n");
            for (var t = 3; t <= 21; t++)
            {
                w.Write(Start[t] * Raw);
                w.Write((Start[t + 1] - Gap - Start[t]) * Raw);
                w.Write(audioHashes[t]);
                sheet.Append($"FILE \"{t - 1:00}_cdda.bin\" BINARY\r\n  TRACK {t - 1:00} AUDIO\r\n    INDEX 01 00:00:00\r\n");
            }

            var bytes = Encoding.ASCII.GetBytes(sheet.ToString());
            w.Write(bytes.Length);
            w.Write(bytes);
        }
    }

    /// <summary>
    /// Fills sector n: audio is a pattern of n and the byte's place; a data sector gets the
    /// 12-byte sync, a 4-byte Mode 1 header with its address, then that pattern.
    /// </summary>
    private static void Fill(int n, bool data, byte[] b)
    {
        for (var i = 0; i < Raw; i++) b[i] = (byte)(n * 29 + (n >> 8) + i * 131 + (i >> 8) * 7);
        if (!data) return;
        Array.Clear(b, 0, 12);
        for (var i = 1; i < 11; i++) b[i] = 0xFF;
        var a = n + 150;
        b[12] = Bcd(a / 4500);
        b[13] = Bcd(a / 75 % 60);
        b[14] = Bcd(a % 75);
        b[15] = 1;
    }

    private static byte Bcd(int v) => (byte)(v / 10 * 16 + v % 10);
}
