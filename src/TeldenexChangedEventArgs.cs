/*
 * Passes the shared TeldenexState object to OnTeldenexChanged handlers.
 */
using System;

namespace FenriRix {
    public class TeldenexChangedEventArgs : EventArgs {
        public TeldenexState TeldenexState;
        public TeldenexChangedEventArgs(TeldenexState state) {
            TeldenexState = state;
        }
    }
}
