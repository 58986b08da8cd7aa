/*
 * Checks CommunicationManager's static failure flag through report, timed wait and clear, and
 * Crypto's XOR and AES string round trips, including how bad AES input is handled.
 */
using System;
using System.Diagnostics;
using AvSrvEngine;
using AvSrvEngine.Util;
using Xunit;

namespace Security.Tests
{
    [Collection("Service")]
    public class UtilTests
    {
        [Fact]
        public void CommunicationManagerReportsWaitsAndClearsFailure()
        {
            var manager = new CommunicationManager();
            // ShouldRestart is static and shared, so it is cleared first; the Service collection
            // keeps these tests from running in parallel with the service tests.
            CommunicationManager.Clear();
            Assert.False(CommunicationManager.ShouldRestart);

            manager.ReportFailure();
            Assert.True(CommunicationManager.ShouldRestart);

            var watch = Stopwatch.StartNew();
            manager.WaitForRepair(500);
            // WaitForRepair(500) should block about 500 ms; the wide range absorbs timer slack,
            // and the flag stays set afterwards.
            Assert.InRange(watch.ElapsedMilliseconds, 400, 3000);
            Assert.True(CommunicationManager.ShouldRestart);

            CommunicationManager.Clear();
            Assert.False(CommunicationManager.ShouldRestart);
            Assert.False(manager.IsOpen);
        }

        [Fact]
        public void CryptoXorAndAesRoundTrip()
        {
            var crypto = new Crypto(1234);
            var text = "definitions 5864";
            Assert.NotEqual(text, crypto.Xor(text));
            Assert.Equal(text, crypto.Xor(crypto.Xor(text)));
            Assert.Equal(text, new Crypto(0).Xor(text));

            var cipher = Crypto.EncryptStringAes(text);
            Assert.Equal(text, Crypto.DecryptStringAes(cipher));
            // Overwriting the last eight base64 characters corrupts the cipher; decryption returns
            // an empty string instead of throwing.
            Assert.Equal("", Crypto.DecryptStringAes(cipher.Substring(0, cipher.Length - 8) + "AAAAAAAA"));
            Assert.Equal("", Crypto.DecryptStringAes("not base64!"));
            Assert.Throws<ArgumentNullException>(() => Crypto.DecryptStringAes(""));
        }
    }
}
