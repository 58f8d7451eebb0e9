/*
 * Decodes keypad digits from 16-bit PCM audio. ReadSamples loads the data chunk of a RIFF/WAVE
 * file, or takes the whole file as raw samples, and DetectCore scans the samples in back-to-back
 * 205-sample blocks. For each block it computes eight windowed Goertzel powers, FindKey picks the
 * strongest tone in each four-tone group and maps the pair through KeyTable, and NarrowOk rejects
 * the pick unless each tone clearly beats probes 50 Hz to either side. A digit is appended once
 * per run of matching blocks after the run is confirmed, and any rejected block resets the run.
 */
using System;
using System.Text;

namespace RalneDor
{
    /// <summary>
    /// DTMF detector: finds the keypad digits in 8 kHz 16-bit PCM audio (WAV or raw).
    /// </summary>
    public class DtmfDetection
    {
        // ---- detector tuning ----
        private const double SR = 8000.0;
        /// <summary>
        /// At 8000 Hz, 205 samples span 25.6 ms. Blocks do not overlap, so a tone must cover two
        /// whole blocks to be confirmed.
        /// </summary>
        private const int    BLOCK = 205;    // 25.6 ms integration block
        /// <summary>
        /// DetectCore appends only while the builder holds fewer than MAXRESULT - 1 characters, so
        /// at most 4095 digits are kept.
        /// </summary>
        private const int    MAXRESULT = 4096;
        private const double MinPower = 6.25e9;   // per-tone Goertzel min power
        /// <summary>
        /// The strongest tone in each group must have at least this many times the power of that
        /// group's runner-up.
        /// </summary>
        private const double TonePurity = 14.0;
        private const int    ConfirmBlocks = 2;
        /// <summary>
        /// This is the largest allowed quotient between the high/low power ratios of the two latest
        /// blocks of a run.
        /// </summary>
        private const double RatioTol = 4.0;
        /// <summary>
        /// NarrowOk probes this many Hz to each side of a tone, and the tone's power must be at
        /// least NARROW_MIN times the stronger probe.
        /// </summary>
        private const double NARROW_OFF = 50.0;
        private const double NARROW_MIN = 2.0;

        // Goertzel coefficients for the eight DTMF frequencies
        private static double[] InitCoef()
        {
            ushort[] d = { 27980, 26956, 25701, 24219, 19073, 16325, 13085, 9315 };
            double[] c = new double[8];
            // Each entry is a 16-bit fixed-point value with 32768 as one, scaled to c = 2 * d /
            // 32768 for the Goertzel feedback term.
            for (int i = 0; i < 8; i++) c[i] = 2.0 * d[i] / 32768.0;
            return c;
        }

        /// <summary>
        /// Indices 0-3 are the low group and 4-7 the high group, which matches the layout of each
        /// xk array built in DetectCore.
        /// </summary>
        private static readonly double[] coef = InitCoef();
        /// <summary>
        /// Rows follow the low-group index and columns the high-group index, as set by FindKey.
        /// </summary>
        private static readonly char[,] KeyTable = {
            { '1','2','3','A' },
            { '4','5','6','B' },
            { '7','8','9','C' },
            { '*','0','#','D' }
        };
        // low/high group frequencies
        private static readonly double[] LOWF  = { 697, 770, 852, 941 };
        private static readonly double[] HIGHF = { 1209, 1336, 1477, 1633 };

        /// <summary>
        /// Returns false when the file cannot be read, is empty, exceeds the size cap, or is a
        /// RIFF/WAVE file with no data chunk. Any other file is copied whole as 16-bit samples.
        /// </summary>
        private static bool ReadSamples(string path, out short[] samples)
        {
            samples = null;
            byte[] file;
            try { file = System.IO.File.ReadAllBytes(path); }
            catch (Exception) { return false; }
            long fileLength = file.Length;
            if (fileLength <= 0) return false;
            if (fileLength > 536870912L) return false;

            // Both the RIFF tag and the WAVE form type must match, otherwise the bytes are treated
            // as raw PCM.
            bool isRiff = fileLength >= 12 &&
                          file[0] == 'R' && file[1] == 'I' && file[2] == 'F' && file[3] == 'F' &&
                          file[8] == 'W' && file[9] == 'A' && file[10] == 'V' && file[11] == 'E';
            if (isRiff)
            {
                // walk the chunks until the data chunk
                long dataOffset = -1, dataSize = 0;
                long p = 12;
                while (p + 8 <= fileLength)
                {
                    string id = Encoding.ASCII.GetString(file, (int)p, 4);
                    // The chunk size is read as a little-endian 32-bit value from the four bytes
                    // after the id.
                    uint sz = (uint)(file[p + 4] | (file[p + 5] << 8) | (file[p + 6] << 16) | (file[p + 7] << 24));
                    if (id == "data") { dataOffset = p + 8; dataSize = sz; break; }
                    // A chunk that claims more bytes than remain stops the walk with dataOffset
                    // still -1, so the read fails.
                    if (sz > fileLength - p - 8) break; // malformed
                    // Chunks are padded to even length. A 16-byte chunk at p = 12 moves p to 36,
                    // and a 17-byte chunk moves it to 38.
                    p += 8 + sz + (sz & 1);
                }
                if (dataOffset < 0) return false;
                long max = fileLength - dataOffset;
                // A data size larger than the bytes left in the file is clipped to what remains.
                if (dataSize > max) dataSize = max;
                if (dataSize < 0) dataSize = 0;
                if (dataSize > 0)
                {
                    // An odd byte count drops its last byte, so 1001 bytes give 500 samples.
                    int n = (int)(dataSize / 2);
                    samples = new short[n];
                    Buffer.BlockCopy(file, (int)dataOffset, samples, 0, n * 2);
                }
                else samples = new short[0];
            }
            else
            {
                int n = (int)(fileLength / 2);
                samples = new short[n];
                Buffer.BlockCopy(file, 0, samples, 0, n * 2);
            }
            return true;
        }

        // Hann-windowed Goertzel power over x[offset..offset+n) for coefficient fi
        private static double GoertzelRange(short[] x, int offset, int n, int fi)
        {
            double c = coef[fi];
            double q1 = 0, q2 = 0, q0 = 0;
            double nm1 = n - 1;
            for (int i = 0; i < n; i++)
            {
                // This is a Hann window that is zero at both ends of the block. With n = 205 the
                // divisor is 204, so i = 102 gets weight 1.
                double w = 0.5 * (1.0 - Math.Cos(2.0 * Math.PI * i / nm1));
                q0 = x[offset + i] * w + c * q1 - q2;
                q2 = q1;
                q1 = q0;
            }
            // Returns the squared magnitude at the target frequency, computed from the last two
            // filter states without the phase.
            return q1 * q1 + q2 * q2 - c * q1 * q2;
        }

        // detector-side Goertzel re-estimate at an explicit Hz (narrowband check)
        private static double GoertzelFreq(short[] x, int offset, int n, double fHz)
        {
            // The coefficient is computed directly from fHz, so this can probe frequencies that
            // are not in the coefficient table.
            double c = 2.0 * Math.Cos(2.0 * Math.PI * fHz / SR);
            double q1 = 0, q2 = 0, q0 = 0;
            double nm1 = n - 1;
            for (int i = 0; i < n; i++)
            {
                double w = 0.5 * (1.0 - Math.Cos(2.0 * Math.PI * i / nm1));
                q0 = x[offset + i] * w + c * q1 - q2;
                q2 = q1;
                q1 = q0;
            }
            return q1 * q1 + q2 * q2 - c * q1 * q2;
        }

        /// <summary>
        /// Example: the 697 Hz tone is compared with 647 and 747 Hz. A broadband sound that fills
        /// the probes as well as the tone fails here.
        /// </summary>
        private static bool NarrowOk(short[] x, int off, double[] xk, int loIdx, int hiIdx)
        {
            double lo = LOWF[loIdx];
            double loBest = Math.Max(GoertzelFreq(x, off, BLOCK, lo - NARROW_OFF),
                                     GoertzelFreq(x, off, BLOCK, lo + NARROW_OFF));
            // When both probes are zero, the check is skipped and the tone passes.
            if (loBest > 0 && xk[loIdx] < NARROW_MIN * loBest) return false;
            double hi = HIGHF[hiIdx];
            double hiBest = Math.Max(GoertzelFreq(x, off, BLOCK, hi - NARROW_OFF),
                                     GoertzelFreq(x, off, BLOCK, hi + NARROW_OFF));
            if (hiBest > 0 && xk[4 + hiIdx] < NARROW_MIN * hiBest) return false;
            return true;
        }

        // Pick strongest tone in each group -> key, ratio, indices.
        private static int FindKey(double[] xk, out double ratio, out int loIdx, out int hiIdx)
        {
            // The outputs stay at -1 whenever 0 (no key) is returned.
            ratio = -1;
            loIdx = -1;
            hiIdx = -1;

            double a1 = -1, a2 = -1;
            for (int i = 0; i < 4; i++)
            {
                double v = xk[i];
                // Keeps the top two low-group powers in a1 and a2. Two equal top values fill both.
                if (v > a1) { a2 = a1; a1 = v; }
                else if (v > a2) { a2 = v; }
            }
            double b1 = -1, b2 = -1;
            for (int i = 4; i < 8; i++)
            {
                double v = xk[i];
                if (v > b1) { b2 = b1; b1 = v; }
                else if (v > b2) { b2 = v; }
            }

            // Example: with a1 = 1e11, a2 = 5e9 passes purity (limit 7e10), but a2 = 8e9 needs
            // 1.12e11 and fails.
            if (a1 < MinPower || b1 < MinPower) return 0;                 // below min power
            // A tie between the two strongest tones always fails here, so the index searches below
            // match a unique tone.
            if (a2 > 0 && a1 < TonePurity * a2) return 0;                 // group1 no clear dominance
            if (b2 > 0 && b1 < TonePurity * b2) return 0;                 // group2 no clear dominance

            // ratio is high-group power over low-group power. a1 is already at least MinPower at
            // this point.
            if (a1 > 0) ratio = b1 / a1;

            for (int i = 0; i < 4; i++) if (xk[i] == a1) { loIdx = i; break; }
            for (int i = 0; i < 4; i++) if (xk[4 + i] == b1) { hiIdx = i; break; }
            // Returns the key character as its code, so any nonzero result is a valid key.
            return KeyTable[loIdx, hiIdx];
        }

        /// <summary>
        /// n may be less than x.Length, and samples past the last whole block are skipped. For
        /// example, n = 1000 gives blocks at 0, 205, 410 and 615 and ignores 180 samples.
        /// </summary>
        private static void DetectCore(short[] x, int n, StringBuilder result)
        {
            // Run state kept across blocks: run is the current key, stable is its block count, r1
            // and r2 are the ratios of its two latest blocks, and emitted records whether it was
            // output.
            bool emitted = false;
            int stable = 0;
            int run = 0;
            double r1 = -1, r2 = -1;

            for (int off = 0; off + BLOCK <= n; off += BLOCK)
            {
                double[] xk = new double[8];
                for (int i = 0; i < 8; i++) xk[i] = GoertzelRange(x, off, BLOCK, i);

                double ratio;
                int loIdx, hiIdx;
                int k = FindKey(xk, out ratio, out loIdx, out hiIdx);
                // FindKey returns 0 for no key. Only candidate blocks pay for the four extra
                // Goertzel passes in NarrowOk.
                if (k != 0 && !NarrowOk(x, off, xk, loIdx, hiIdx)) k = 0;

                if (k != 0)   // tone
                {
                    // A new key starts with r2 = -1, so RatiosStable passes until a second block
                    // arrives. Switching keys without a gap also clears emitted.
                    if (k == run) { stable++; r2 = r1; r1 = ratio; }
                    else { run = k; stable = 1; r1 = ratio; r2 = -1; emitted = false; }

                    // At the earliest, a digit is appended on the run's second block. Ratios 0.5
                    // and 1.5 (quotient 3) pass, while 0.3 and 1.5 (quotient 5) wait for a later
                    // block.
                    if (!emitted && stable >= ConfirmBlocks && RatiosStable(r1, r2, RatioTol))
                    {
                        // emitted is set even when the cap blocks the append, so one run never
                        // yields two digits.
                        if (result.Length < MAXRESULT - 1) result.Append((char)k);
                        emitted = true;
                    }
                }
                else          // silence / below validity threshold
                {
                    // Any rejected block ends the run, so the same key heard after a gap is
                    // appended again.
                    emitted = false; stable = 0; run = 0; r1 = -1; r2 = -1;
                }
            }
        }

        private static bool RatiosStable(double r1, double r2, double tol)
        {
            // A missing ratio counts as stable.
            if (r1 < 0 || r2 < 0) return true;
            double hi = Math.Max(r1, r2);
            double lo = Math.Min(r1, r2);
            if (lo <= 0) return true;
            return hi / lo <= tol;
        }

        /// <summary>
        /// Detects the DTMF digits in a WAV (or raw PCM) file and writes them to result.
        /// Returns 0 on success, -1 if the file cannot be read.
        /// </summary>
        public int DetectFile(string filename, StringBuilder result)
        {
            if (result == null) result = new StringBuilder(MAXRESULT);
            // The builder is cleared first, so an unreadable file leaves it empty.
            result.Length = 0;
            short[] samples;
            if (!ReadSamples(filename, out samples)) return -1;
            DetectCore(samples, samples.Length, result);
            return 0;
        }

        /// <summary>
        /// Detect from already-decoded PCM samples; same semantics as DetectFile.
        /// </summary>
        public int DetectSamples(short[] samples, int len, StringBuilder result)
        {
            if (result == null) result = new StringBuilder(MAXRESULT);
            result.Length = 0;
            // Null or empty input returns success with an empty result.
            if (samples == null || len <= 0) return 0;
            // len is clipped to the array size, and the array is scanned in place.
            if (len > samples.Length) len = samples.Length;
            DetectCore(samples, len, result);
            return 0;
        }

        /// <summary>Convenience method: DTMF string for a WAV path.</summary>
        public string Detect(string filename)
        {
            StringBuilder sb = new StringBuilder(MAXRESULT);
            // The status code is discarded, so an unreadable file and a file with no digits both
            // give an empty string.
            DetectFile(filename, sb);
            return sb.ToString();
        }

        /// <summary>
        /// Lifecycle methods; no-ops.
        /// </summary>
        public int Start() { return 0; }
        /// <summary>
        /// These return 0 and touch no state, since detection keeps nothing between calls.
        /// </summary>
        public int Stop() { return 0; }
        public int FreeMemory() { return 0; }
    }
}
