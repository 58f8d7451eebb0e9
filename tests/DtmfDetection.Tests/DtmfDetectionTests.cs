/*
 * Builds synthetic 8 kHz DTMF audio and checks the digit strings that DtmfDetection reports for
 * it. Tone and Keys make 16-bit samples. Bytes and Wav turn those samples into raw or WAV file
 * contents, and Save writes them to a shared temporary folder. The tests cover WAV chunk handling,
 * raw files, unreadable files, sample-count edge cases, repeated keys and signals that must not be
 * detected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

namespace RalneDor.Tests
{
    public class DtmfDetectionTests
    {
        /// <summary>
        /// Created once per class load and shared by every test; files written here are not
        /// removed.
        /// </summary>
        private static readonly string Dir = Directory.CreateTempSubdirectory("dtmf").FullName;
        private static readonly double[] Low = { 697, 770, 852, 941 };
        private static readonly double[] High = { 1209, 1336, 1477, 1633 };

        // Two sines (0 Hz for none) summed at 8 kHz into 16-bit samples
        private static short[] Tone(double f1, double f2, int ms, double amp)
        {
            // At 8000 samples per second there are 8 samples per millisecond, so 100 ms gives 800
            // samples.
            short[] s = new short[ms * 8];
            // Each sine is scaled by amp, so with amp 8000 the sum peaks at 16000 and stays inside
            // the short range.
            for (int i = 0; i < s.Length; i++)
                s[i] = (short)(amp * (Math.Sin(2 * Math.PI * f1 * i / 8000) + Math.Sin(2 * Math.PI * f2 * i / 8000)));
            return s;
        }

        // Each key as a 100 ms tone pair followed by 60 ms of silence
        private static short[] Keys(string keys)
        {
            List<short> s = new List<short>();
            foreach (char c in keys)
            {
                // The key's index in this 4x4 grid picks the row tone and the column tone; for '#'
                // the index is 14, giving Low[3] = 941 Hz and High[2] = 1477 Hz.
                int k = "123A456B789C*0#D".IndexOf(c);
                s.AddRange(Tone(Low[k / 4], High[k % 4], 100, 8000));
                // 480 zero samples are 60 ms of silence at 8 kHz.
                s.AddRange(new short[480]);
            }
            return s.ToArray();
        }

        private static string Save(string name, byte[] bytes)
        {
            string path = Path.Combine(Dir, name);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        private static byte[] Bytes(short[] s)
        {
            byte[] b = new byte[s.Length * 2];
            // Copies the samples' bytes in memory order, two bytes per sample.
            Buffer.BlockCopy(s, 0, b, 0, b.Length);
            return b;
        }

        // WAV with a plain 44-byte header, an optional chunk before data, and the given data size
        private static byte[] Wav(short[] s, byte[] extra, int dataSize)
        {
            MemoryStream m = new MemoryStream();
            BinaryWriter w = new BinaryWriter(m);
            w.Write(Encoding.ASCII.GetBytes("RIFF"));
            // The RIFF size counts everything after this field: 4 bytes for "WAVE", 24 for the fmt
            // chunk and 8 for the data header make 36, plus the extra chunk and the real sample
            // bytes.
            w.Write(36 + extra.Length + s.Length * 2);
            w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(16);
            // Format tag 1 (PCM), then 1 channel.
            w.Write((short)1);
            w.Write((short)1);
            w.Write(8000);
            // Byte rate 16000 is 8000 samples times 2 bytes, and block align is 2 bytes.
            w.Write(16000);
            w.Write((short)2);
            w.Write((short)16);
            w.Write(extra);
            w.Write(Encoding.ASCII.GetBytes("data"));
            // May differ from the bytes actually written, so the reader's handling of a wrong size
            // can be tested.
            w.Write(dataSize);
            w.Write(Bytes(s));
            return m.ToArray();
        }

        private static string Run(short[] s)
        {
            StringBuilder sb = new StringBuilder();
            Assert.Equal(0, new DtmfDetection().DetectSamples(s, s.Length, sb));
            return sb.ToString();
        }

        [Fact]
        public void WavFileSkipsOddChunkAndCutsOversizedData()
        {
            short[] s = Keys("159#");
            // 3-byte chunk plus its pad byte, then a data chunk claiming 1000 bytes too many
            byte[] odd = { (byte)'L', (byte)'I', (byte)'S', (byte)'T', 3, 0, 0, 0, 1, 2, 3, 0 };
            string path = Save("keys.wav", Wav(s, odd, s.Length * 2 + 1000));
            StringBuilder sb = new StringBuilder();
            Assert.Equal(0, new DtmfDetection().DetectFile(path, sb));
            Assert.Equal("159#", sb.ToString());
        }

        [Fact]
        public void RawFileGivesDigits()
        {
            string path = Save("keys.raw", Bytes(Keys("*08D")));
            Assert.Equal("*08D", new DtmfDetection().Detect(path));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("")]
        [InlineData("RIFF\u0010\0\0\0WAVEJUNK\u0002\0\0\0xx")]
        public void UnreadableFileFails(string content)
        {
            // A null content gives "bad.wav", which is never written, so the file is missing. An
            // empty string gives an empty file. The third case is a RIFF file whose only chunk is
            // JUNK, with no fmt or data chunk.
            string path = Path.Combine(Dir, "bad" + content?.Length + ".wav");
            if (content != null) File.WriteAllBytes(path, Encoding.ASCII.GetBytes(content));
            // The preset "x" shows that a failed read clears the builder.
            StringBuilder sb = new StringBuilder("x");
            Assert.Equal(-1, new DtmfDetection().DetectFile(path, sb));
            Assert.Equal("", sb.ToString());
            Assert.Equal("", new DtmfDetection().Detect(path));
        }

        [Fact]
        public void SamplesGiveAllSixteenKeys()
        {
            short[] s = Keys("123A456B789C*0#D");
            DtmfDetection d = new DtmfDetection();
            StringBuilder sb = new StringBuilder("x");
            // A count larger than the array still succeeds. A null array or a zero count returns 0
            // and leaves the builder empty.
            Assert.Equal(0, d.DetectSamples(s, s.Length + 1000, sb));
            Assert.Equal("123A456B789C*0#D", sb.ToString());
            Assert.Equal(0, d.DetectSamples(null, 10, sb));
            Assert.Equal("", sb.ToString());
            sb.Append('x');
            Assert.Equal(0, d.DetectSamples(s, 0, sb));
            Assert.Equal("", sb.ToString());
        }

        [Fact]
        public void HeldKeyGivesOneDigitAndGapGivesTwo()
        {
            // A one-second held tone yields one digit, while a silent gap between two presses
            // yields two.
            Assert.Equal("9", Run(Tone(852, 1477, 1000, 8000)));
            Assert.Equal("99", Run(Keys("99")));
            // a different key straight after, on a block boundary, with no gap
            List<short> s = new List<short>(Tone(852, 1477, 205, 8000));
            s.AddRange(Tone(697, 1209, 205, 8000));
            Assert.Equal("91", Run(s.ToArray()));
        }

        [Fact]
        public void ShortWeakOrSingleTonesGiveNothing()
        {
            // A tone that is too short (30 ms), too weak (amplitude 500), or only one of the two
            // groups gives no digit.
            Assert.Equal("", Run(Tone(770, 1336, 30, 8000)));
            Assert.Equal("", Run(Tone(770, 1336, 500, 500)));
            Assert.Equal("", Run(Tone(770, 0, 500, 8000)));
            Assert.Equal("", Run(Tone(0, 1336, 500, 8000)));
        }
    }
}
