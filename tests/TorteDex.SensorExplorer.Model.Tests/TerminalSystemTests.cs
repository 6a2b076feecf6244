/*
 * Checks how the terminal tool turns sent and received byte chunks into display text. Each change
 * of direction starts a TX> or RX> prefix, and control and non-ASCII bytes become bracketed tags.
 * Two out values, the last direction and a return-control flag, are fed back in as inputs to the
 * next call, so a stream of chunks can be converted piece by piece.
 */
using System;
using System.Text;
using TorteDex.SensorExplorer.Model.Tools.Terminal;
using Xunit;

namespace TorteDex.SensorExplorer.Model.Tests
{
    public class TerminalSystemTests
    {
        /// <summary>
        /// The received flag alone sets the chunk's direction; the text is turned into bytes one
        /// per character with ASCII encoding.
        /// </summary>
        private static TerminalSystem.SentReceiveData Item(string text, bool received)
        {
            return new TerminalSystem.SentReceiveData(DateTime.Now, Encoding.ASCII.GetBytes(text), received);
        }

        [Fact]
        public void TrafficShowsPrefixesOnDirectionChangeAndControlBytesAsTags()
        {
            bool? lastWasRx;
            bool inReturnControl;
            // Null as the last direction means no earlier traffic, so even the first chunk gets a
            // prefix. The two received chunks run together under one RX> prefix, and the switch
            // from TX to RX puts Environment.NewLine before that prefix.
            var text = TerminalSystem.ConvertToTerminalDisplay(
                new[] { Item("$VNRRG,01\r\n", false), Item("$VNRRG,01,", true), Item("VN-200\x1B", true) },
                null, out lastWasRx, false, out inReturnControl);

            Assert.Equal("\nTX> $VNRRG,01<CR><LF>" + Environment.NewLine + "\nRX> $VNRRG,01,VN-200<0x1B>", text);
            Assert.True(lastWasRx);
            Assert.False(inReturnControl);
        }

        [Fact]
        public void OutValuesCarryIntoTheNextCall()
        {
            bool? lastWasRx;
            bool inReturnControl;

            // Nothing to show: both inputs come straight back.
            Assert.Equal("", TerminalSystem.ConvertToTerminalDisplay(new TerminalSystem.SentReceiveData[0], true,
                out lastWasRx, true, out inReturnControl));
            Assert.True(lastWasRx);
            Assert.True(inReturnControl);

            // Same direction as last time: no prefix, and the return-control flag passes through.
            Assert.Equal("more", TerminalSystem.ConvertToTerminalDisplay(new[] { Item("more", true) }, lastWasRx,
                out lastWasRx, inReturnControl, out inReturnControl));
            Assert.True(inReturnControl);

            // A direction change writes a prefix and resets the flag.
            Assert.Equal("\nTX> x", TerminalSystem.ConvertToTerminalDisplay(new[] { Item("x", false) }, lastWasRx,
                out lastWasRx, inReturnControl, out inReturnControl));
            Assert.False(lastWasRx);
            Assert.False(inReturnControl);
        }

        [Theory]
        [InlineData('A', "A")]
        [InlineData(' ', " ")]
        [InlineData('\n', "<LF>")]
        [InlineData('\r', "<CR>")]
        [InlineData('\0', "<0x00>")]
        [InlineData('\x7F', "<0x7F>")]
        [InlineData('\xE9', "<0xE9>")]
        public void BytesAreShownAsThemselvesOnlyWhenPrintableAscii(char c, string shown)
        {
            // The cases bracket printable ASCII from both sides: space and 'A' pass through, while
            // NUL, DEL (0x7F) and 0xE9 become two-digit uppercase hex tags, and LF and CR get
            // named tags.
            Assert.Equal(shown, TerminalSystem.GetDisplayableRepresentation(c));
        }
    }
}
