/*
 * Freeze-frame data item; it adds nothing to DataItemBase.
 */
namespace DealerDiagnosticSystem
{
    public class FreezeFrameItem : DataItemBase
    {
    }
}
