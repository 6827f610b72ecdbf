/*
 * Callback signatures that carry a boolean state for patient button changes and for changes in its
 * availability.
 */
namespace Dorvera.CommunicationLayer
{
	public delegate void PatientButtonStateChangedDelegate (bool state);
	public delegate void PatientButtonAvailableChangedDelegate (bool state);
}
