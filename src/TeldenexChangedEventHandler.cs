/*
 * Signature for OnTeldenexChanged handlers, which receive the sender and the device state.
 */
namespace FenriRix {
    public delegate void TeldenexChangedEventHandler(object sender,TeldenexChangedEventArgs args);
}
