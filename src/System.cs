/*
 * Enumerates the active game scene and the possible answers of a confirm dialog.
 */
using System.Xml.Schema;

namespace Derelicts
{
    public enum ActiveScene
    {
        None,
        Base,
        Map,
        Room,
        Combat
    }

    public enum ConfirmDialogResult
    {
        None,
        Cancel,
        Option,
        Ok
    }
}
