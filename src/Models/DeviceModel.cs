/*
 * Lists the two supported power-supply models, stored by name in AppSettings.
 */
namespace BRAVINO.Models;

public enum DeviceModel
{
    KA3005PS,
    KWR102
}
