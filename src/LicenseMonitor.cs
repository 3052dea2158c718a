/*
 * Periodically checks a signed license file and reports when its result changes. Start runs one
 * Refresh on the caller's thread and then schedules Refresh on a timer. Each pass validates the
 * file through ReadLicense, hashes its raw bytes, and compares both against the previous pass kept
 * in lastState and lastFileHash. A log line is written when either the content or the state
 * differs, but StatusChanged fires only on a state change. ReadLicense checks the RSA signature
 * over a fixed-length body before it reads any dates from that body.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Strings;

namespace App
{
    /// <summary>
    /// Holds the current license validation result and refreshes it on a background timer.
    /// The file is re-validated every interval; subscribers are notified only when the
    /// license state changes.
    /// </summary>
    internal sealed class LicenseMonitor : IDisposable
    {
        private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(5);
        /// <summary>
        /// The first 11 lines form the signed body and the next line holds the signature, so a
        /// usable file has at least 12 lines; any lines after the signature are ignored.
        /// </summary>
        private const int LicenseBodyLineCount = 11;
        private readonly string licensePath;
        private Timer timer;
        /// <summary>
        /// Nullable so that the first Refresh always counts as a state change.
        /// </summary>
        private Direction? lastState;
        private string lastFileHash;

        /// <summary>
        /// Only the whole Days of this span are used, through AddDays in ReadLicense.
        /// </summary>
        private static readonly TimeSpan GracePeriod = TimeSpan.FromDays(30);

        /// <summary>
        /// Group 1 is parsed as the start date and group 2 as the end date.
        /// </summary>
        private static readonly Regex LicenseDatesPattern = new Regex(StringTable.GetText111(), RegexOptions.Compiled);

        public LicenseMonitor(string licensePath)
        {
            this.licensePath = licensePath;
        }

        /// <summary>
        /// The int argument is 10000 for Backward and -1 for any other state; after Start the event
        /// is raised on a timer thread.
        /// </summary>
        public event Action<int, LicenseStatus> StatusChanged;

        public void Start()
        {
            // lastState is still null here, so this first pass raises StatusChanged; handlers
            // attached after Start miss it.
            Refresh();
            // The first timed pass comes one interval after this initial Refresh.
            timer = new Timer(OnTimer, null, RefreshInterval, RefreshInterval);
        }

        private void Refresh()
        {
            LicenseStatus status = ReadLicense(licensePath);
            string hash = ComputeFileHash(licensePath);
            bool stateChanged = lastState != status.State;
            bool hashChanged = hash != lastFileHash;
            // Both values are stored before logging, so the next pass compares against this one.
            lastFileHash = hash;
            lastState = status.State;
            // A content edit that leaves the state unchanged is still logged, but it does not
            // raise StatusChanged.
            if (hashChanged || stateChanged)
            {
                if (status.State == Direction.Backward)
                {
                    Log2.LogWarning(
                        $"{StringTable.GetText99()}{status.Message ?? StringTable.GetText100()}{StringTable.GetText101()}{StringTable.GetText102()}{10000}{StringTable.GetText72()}"
                    );
                }
                else if (status.State == Direction.Forward)
                {
                    Log2.LogInformation($"{StringTable.GetText94()}{status.EndDate:yyyy-MM-dd}{StringTable.GetText96()}");
                }
                else
                {
                    Log2.LogWarning($"{StringTable.GetText97()}{status.EndDate:yyyy-MM-dd}{StringTable.GetText98()}");
                }
            }

            if (stateChanged)
            {
                int total = status.State == Direction.Backward ? 10000 : -1;
                StatusChanged?.Invoke(total, status);
            }
        }

        /// <summary>
        /// The SHA-256 of the file. It changes with any content edit but not with a
        /// timestamp-only touch.
        /// </summary>
        private static string ComputeFileHash(string path)
        {
            try
            {
                return Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
            }
            catch (IOException)
            {
                // A failed read yields a fixed marker, so repeated failures compare equal and do
                // not log again.
                return StringTable.GetText103();
            }
            catch (UnauthorizedAccessException)
            {
                return StringTable.GetText103();
            }
        }

        /// <summary>
        /// Reads and verifies the license file. A missing, malformed, or tampered file comes
        /// back in the unlicensed state, and so does a file already past its grace period.
        /// </summary>
        /// <param name="path">The license file path.</param>
        /// <returns>The validation result.</returns>
        private static LicenseStatus ReadLicense(string path)
        {
            string[] lines;
            try
            {
                // A missing file yields the unlicensed result with a null Message, so the Backward
                // log line uses the fallback text instead.
                if (!File.Exists(path))
                {
                    return LicenseStatus.CreateUnlicensed();
                }

                lines = File.ReadAllLines(path);
            }
            catch (IOException)
            {
                return LicenseStatus.CreateUnlicensed();
            }
            catch (UnauthorizedAccessException)
            {
                return LicenseStatus.CreateUnlicensed();
            }

            // Using <= keeps index 11 in range; for example, an 11-line file is rejected here.
            if (lines.Length <= LicenseBodyLineCount)
            {
                return LicenseStatus.CreateFailed(StringTable.GetText104());
            }

            // ReadAllLines drops the original line endings, so the body is rebuilt with '\n'
            // separators and a suffix, and the signature must cover exactly this text.
            string body = string.Join('\n', lines[..LicenseBodyLineCount]) + StringTable.GetText105();
            string signature = lines[LicenseBodyLineCount].Trim();
            // The dates are read only from a body whose signature has already matched.
            if (!VerifySignature(body, signature))
            {
                return LicenseStatus.CreateFailed(StringTable.GetText106());
            }

            Match match = LicenseDatesPattern.Match(body);
            if (!match.Success)
            {
                return LicenseStatus.CreateFailed(StringTable.GetText107());
            }

            DateOnly startDate = DateOnly.Parse(match.Groups[1].Value);
            DateOnly endDate = DateOnly.Parse(match.Groups[2].Value);
            DateOnly graceEnd = endDate.AddDays(GracePeriod.Days);
            // Today is taken from the UTC clock, so the local time zone has no effect.
            DateOnly today = DateOnly.FromDateTime(DateTime.UtcNow);
            if (today < startDate)
            {
                return LicenseStatus.CreateFailed($"{StringTable.GetText108()}{startDate:yyyy-MM-dd}{StringTable.GetText72()}");
            }

            // The end date is inclusive: a license is still Forward on its end day.
            if (today <= endDate)
            {
                return LicenseStatus.CreateValid(startDate, endDate);
            }

            // The grace window runs through endDate plus 30 days inclusive, so for an end date D,
            // day D+30 is Neutral and day D+31 is rejected.
            if (today <= DateOnly.FromDateTime(graceEnd.ToDateTime(TimeOnly.MinValue)))
            {
                return LicenseStatus.CreateGrace(startDate, endDate);
            }

            return LicenseStatus.CreateFailed($"{StringTable.GetText109()}{endDate:yyyy-MM-dd}{StringTable.GetText72()}");
        }

        /// <summary>Verifies the RSA-SHA256 signature over the license body.</summary>
        /// <param name="body">The exact text the signature covers.</param>
        /// <param name="signature">The signature, base64-encoded.</param>
        /// <returns>True only when the signature matches the embedded vendor key.</returns>
        private static bool VerifySignature(string body, string signature)
        {
            byte[] signatureBytes;
            try
            {
                // Text that is not valid base64 makes verification return false instead of
                // throwing.
                signatureBytes = Convert.FromBase64String(signature);
            }
            catch (FormatException)
            {
                return false;
            }

            using RSA rsa = RSA.Create();
            // A new RSA instance is loaded from the embedded PEM on every call and is disposed by
            // the using declaration.
            rsa.ImportFromPem(StringTable.GetText110());
            return rsa.VerifyData(
                Encoding.UTF8.GetBytes(body),
                signatureBytes,
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1
            );
        }

        public void Dispose()
        {
            // The null check covers Dispose being called before Start has created the timer.
            timer?.Dispose();
        }

        private void OnTimer(object state)
        {
            Refresh();
        }
    }
}
