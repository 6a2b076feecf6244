using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TorteDex.SensorExplorer.Model.Tools.Terminal
{
    /// <summary>
    /// Class which will contain various utitlities and information which will be needed for a Terminal Window
    /// when responding to a Sensor.
    /// </summary>
    public class TerminalSystem
    {
        /// <summary>
        /// An utf8 encoding which we'll use to convert back and forth with.
        /// </summary>
        private static readonly UTF8Encoding Utf8Encoding = new UTF8Encoding();

        /// <summary>
        /// Represents a package of data which has been sent or received, and encapsulates it with a Timestamp.
        /// </summary>
        public class SentReceiveData
        {
            /// <summary>
            /// The Timestamp that the message was sent or received.
            /// </summary>
            public DateTime Timestamp { get; set; }

            /// <summary>
            /// The actual data that was sent or received.
            /// </summary>
            public byte[] Data { get; set; }

            /// <summary>
            /// If true, the data was received.
            /// </summary>
            public bool WasReceived { get; set; }

            /// <summary>
            /// Constructs a new SentReceiveData object.
            /// </summary>
            /// <param name="timestamp">Timestamp to associate with the data.</param>
            /// <param name="data">The data itself.</param>
            /// <param name="wasReceived">If the data was received.</param>
            public SentReceiveData(DateTime timestamp, byte[] data, bool wasReceived)
            {
                Timestamp = timestamp;
                Data = data;
                WasReceived = wasReceived;
            }
        }

        /// <summary>
        /// Gets a printable version of a byte which might be a control character.
        /// </summary>
        /// <param name="c">Value to convert into a printable representation.</param>
        /// <returns>If input is not printable ASCII, returns a hex code preceeding by "0x" with tags on either
        /// side, or for LF and CR their tagged names.  Otherwise returns the printable character.</returns>
        public static string GetDisplayableRepresentation(char c)
        {
            // Only 7-bit printable characters pass through unchanged; every other byte, including
            // DEL and anything above 127, falls to the switch below.
            if (IsPrintableChar(c) && (byte)c < 128)
            {
                return c.ToString();
            }

            switch (c)
            {
                case '\n':
                    return "<LF>";
                case '\r':
                    return "<CR>";
                default:
                    // Bytes arrive here as chars widened from a single byte, so the cast back to
                    // byte loses nothing; 0x1B becomes "<0x1B>".
                    return string.Format("<0x{0}>", ((byte)c).ToString("X2"));
            }
        }

        /// <summary>
        /// Gets a boolean value which indicates if a character is a printable ASCII character.
        /// </summary>
        /// <param name="c">Character to inspect.</param>
        /// <returns><c>True</c> if the character is a printable character, <c>False</c> otherwise.</returns>
        public static bool IsPrintableChar(char c)
        {
            // The check above 127 keeps Latin-1 printable characters such as 0xE9 out, so they are
            // shown as hex tags rather than as glyphs.
            if (Char.IsControl(c) || (int)c > 127)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Converts a sequence of SentReceiveData into a string which may be printed on screen to a Terminal.
        /// </summary>
        /// <param name="data">Data to convert to a terminal viewable string.</param>
        /// <param name="lastDisplayedDataWasRx">Optional parameter.  If the previous value displayed on the terminal was a received data 
        /// package or transmitted.  This value should be null initially, and if there have been subsequent sends
        /// to the sensor, the value which the method outputs should be stored and used as the input to this parameter
        /// so that the method may continue to build a terminal with proper tags.  This code is used to include TX> 
        /// and RX> tags in the returned string.</param>
        /// <param name="updatedLastDisplayedDataWasRx">Outputs the updated boolean indicating if data received or if data
        /// was sent.</param>
        /// <param name="currentlyInReturnControl">Indicates if there is the presence of return control.</param>
        /// <param name="updatedCurrentlyInReturnControl">Updates if there is the presence of return control.</param>
        /// <returns>A terminal printable representation of the SentReceiveData.</returns>
        /// <remarks>This method has been written to act functionally so that results can be recomputed exactly.</remarks>
        public static string ConvertToTerminalDisplay(IEnumerable<SentReceiveData> data,
                                                      Nullable<bool> lastDisplayedDataWasRx,
                                                      out Nullable<bool> updatedLastDisplayedDataWasRx,
                                                      bool currentlyInReturnControl,
                                                      out bool updatedCurrentlyInReturnControl)
        {
            var terminalText = new StringBuilder();
            var thisItemString = new StringBuilder();
            foreach (var thisItem in data)
            {
                // A new TX> or RX> prefix is written only when the direction changes or nothing
                // has been shown yet, so consecutive items in one direction run together on one
                // line.
                if (!lastDisplayedDataWasRx.HasValue
                    || lastDisplayedDataWasRx.Value != thisItem.WasReceived)
                {
                    // The return-control flag is reset on each direction change and otherwise
                    // passed through untouched, so the caller gets back whatever it passed in
                    // unless the direction changed.
                    currentlyInReturnControl = false;
                    if (thisItem.WasReceived)
                    {
                        thisItemString.Append("\nRX> ");
                        lastDisplayedDataWasRx = true;
                    }
                    else // Was Transmitted
                    {
                        thisItemString.Append("\nTX> ");
                        lastDisplayedDataWasRx = false;
                    }
                }

                foreach (var thisData in thisItem.Data)
                {
                    thisItemString.Append(GetDisplayableRepresentation((char)thisData));
                    // The LF byte is still shown as "<LF>" by the call above; the extra newline
                    // only breaks the display line after it. CR adds no break.
                    if (thisData == 0x0A)
                    {
                        thisItemString.Append(Environment.NewLine);
                    }
                }

                // The per-item builder is copied and cleared each pass so it can be reused without
                // allocating one per item.
                terminalText.Append(thisItemString);
                thisItemString.Clear();
            }

            // Both out values carry the state across calls; feeding them into the next call
            // continues the same prefixes. An empty sequence returns an empty string and hands the
            // inputs straight back.
            updatedCurrentlyInReturnControl = currentlyInReturnControl;
            updatedLastDisplayedDataWasRx = lastDisplayedDataWasRx;

            return terminalText.ToString();
        }
    }
}
