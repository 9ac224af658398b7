/*
 * WASAPI capture runs by polling or event sync; Polling is the default.
 */
namespace GalvaRa.Shell.Win;

internal enum WasapiCaptureScheduling
{
    Polling,
    EventSync,
}
