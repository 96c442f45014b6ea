using System.Reflection;
using DealerDiagnosticSystem;
using DealerDiagnosticSystem.Model.ECU;
using DealerDiagnosticSystem.Models.ECU;
using PRIVIVAN.DNL2.Core.Protocols;
using PRIVIVAN.DNL2.Core.Protocols.Iso14229;
using Tests.Core;
using Xunit;

namespace Tests.Reflash
{
    /// <summary>
    /// The EPS reflash of the program flashing a small image into simulated ECUs of the device stand-in:
    /// one answers every step, the other refuses the erase.
    /// </summary>
    public class FentanexEPSReflashTests : IClassFixture<FentanexEPSReflashTests.Ecus>
    {
        /// <summary>
        /// Request ids on the 11-bit bus; each ECU answers on its id plus 8, for example 0x7E2 on
        /// 0x7EA.
        /// </summary>
        private const int Ecu = 0x7E2, Refusing = 0x7E3;
        /// <summary>
        /// The seed both ECUs return; the key they accept is derived from it with the reflash's own
        /// function.
        /// </summary>
        private const uint Seed = 0x12345678;
        private readonly Ecus _fixture;

        public FentanexEPSReflashTests(Ecus fixture)
        {
            _fixture = fixture;
        }

        /// <summary>The ECUs' data file: the image is 01 02 03 04 at 0 and an erased 2 KB boot page.</summary>
        public sealed class Ecus : EcusFixture
        {
            public readonly string Image;

            public Ecus()
            {
                Image = Path.Combine(Folder, "eps.hex");
                // One data record of four bytes at address 0, then the end-of-file record.
                File.WriteAllLines(Image, new[] { ":0400000001020304F2", ":00000001FF" });

                var lines = new List<string>();
                foreach (int id in new[] { Ecu, Refusing })
                {
                    void Answer(string request, string reply) => lines.Add($"isotp 0 {id:X3} {request} -> {id + 8:X3} {reply}");
                    Answer("10 02", "50 02");
                    Answer("27 01", "67 01 " + Hex(BigEndian(Seed)));
                    Answer("27 02 " + Hex(BigEndian(Key(Seed))), "67 02");
                    // Only Refusing answers the erase with a negative response carrying code 22,
                    // which the second test expects in its error text.
                    Answer("31 01 FF 00", id == Refusing ? "7F 31 22" : "71 01 FF 00");
                    Answer("31 03 FF 00", "71 03 FF 00 02");
                    // The first download request and its single transfer carry the four image
                    // bytes.
                    Answer("34 00 44 00 00 00 00 00 00 00 04", "74 20 00 21");
                    Answer("36 01 01 02 03 04", "76 01");
                    // The second download covers the erased page, sent as 64 transfer blocks of 32
                    // FF bytes each: 64 × 32 = 2048 bytes.
                    Answer("34 00 44 00 10 00 00 00 00 08 00", "74 20 00 21");
                    for (int block = 1; block <= 64; block++)
                        Answer($"36 {block:X2} " + Hex(Enumerable.Repeat((byte)0xFF, 32)), $"76 {block:X2}");
                    // Transfer exit, expected after the last block of each download.
                    Answer("37", "77");
                    // The standard CRC-32 of each page: 01 02 03 04, and 2048 bytes of FF.
                    Answer("31 01 F0 00 B6 3C FB CD", "71 01 F0 00");
                    Answer("31 01 F0 00 3F 55 D1 7F", "71 01 F0 00");
                    Answer("31 03 F0 00", "71 03 F0 00 02");
                    // Switching back to the default session ends the script.
                    Answer("10 01", "50 01");
                }
                Start(lines);
            }

            /// <summary>
            /// Formats bytes as space-separated upper-case hex pairs, the form the script lines
            /// use.
            /// </summary>
            private static string Hex(IEnumerable<byte> data) => string.Join(" ", data.Select(b => b.ToString("X2")));

            // The stand-in answers only an exact request, so the key request it accepts is made with
            // the reflash's own key function.
            private static uint Key(uint seed) => (uint)typeof(FentanexEPSReflash).GetMethod("makeVal", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(new FentanexEPSReflash(null), new object[] { seed, 0xBBE81243u });

            /// <summary>
            /// Splits a value into four bytes, most significant first; 0x12345678 gives 12 34 56
            /// 78.
            /// </summary>
            private static byte[] BigEndian(uint v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
        }

        /// <summary>
        /// Runs one flash on the engine started for ecuId and collects every progress state and
        /// error raised, plus whether the reflash still reports a flash in progress.
        /// </summary>
        private (List<flashState> States, List<Exception> Errors, bool InProgress) Flash(int ecuId)
        {
            return _fixture.OnEcu(new Iso14229Engine.EngineStartup(
                ecuId, ecuId + 8, PRIVIVAN.DNL2.Core.Protocols.Iso14229.AddressFormat.Normal11bit, BusNumber.CAN1), ecu =>
            {
                var flash = new FentanexEPSReflash(ecu, _fixture.Image);
                var states = new List<flashState>();
                var errors = new List<Exception>();
                flash.Progress += (state, current, overall) => states.Add(state);
                flash.Error += (e, message) => errors.Add(e);

                // The lists are read once DoFlash returns, so they hold what it raised by then.
                flash.DoFlash();

                return (states, errors, flash.FlashInProgress);
            });
        }

        [Fact]
        public void SmallImageIsFlashedToCompletion()
        {
            var (states, errors, inProgress) = Flash(Ecu);

            Assert.Empty(errors);
            Assert.Contains(flashState.Erase, states);
            Assert.Contains(flashState.Write, states);
            Assert.Equal(flashState.Done, states.Last());
            Assert.False(inProgress);
        }

        [Fact]
        public void NegativeResponseToTheEraseAbortsTheFlash()
        {
            var (states, errors, inProgress) = Flash(Refusing);

            // Exactly one error is raised, and no write step follows the refused erase.
            Assert.Contains("NAKed with code 22", Assert.Single(errors).Message);
            Assert.DoesNotContain(flashState.Write, states);
            Assert.DoesNotContain(flashState.Done, states);
            // FlashInProgress is cleared after the abort, as after a completed flash.
            Assert.False(inProgress);
        }
    }
}
