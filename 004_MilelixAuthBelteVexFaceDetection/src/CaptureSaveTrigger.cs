/*
 * Enumerates three causes for saving a capture, with fixed integer values 0 to 2.
 */
namespace Milelix.Auth.BelteVex.FaceDetection;

public enum CaptureSaveTrigger
{
    Manual = 0,

    Away = 1,

    Peeping = 2,
}
