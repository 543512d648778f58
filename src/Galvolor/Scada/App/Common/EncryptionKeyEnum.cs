/*
 * Two key choices, valued 0 and 1 by declaration order.
 */
namespace Galvolor.Scada.App.Common
{
    public enum EncryptionKeyEnum
    {
        KeyA,
        KeyB
    }
}
