/*
 * Converts raw freeze-frame bytes for a FreezeFrameItem through DisplayAsBase helpers. A flag
 * decides whether a conversion failure reaches the caller or is swallowed.
 */
using System;
using Microsoft.Win32;
using Visiblox.Charts;
using static DealerDiagnosticSystem.Logging;
using PRIVIVAN.DNL2.Core.Protocols.J1939;
using PRIVIVAN.DNL2.Core.Protocols;

namespace DealerDiagnosticSystem.Models.ECU
{
   public class FreezeFrameDisplayAs : DisplayAsBase
   {
       #region Public methods
       /// <summary>
       /// The raw bytes first become an unsigned value through ItemByteArrayToUInt32, and that
       /// value is then mapped as an enum.
       /// </summary>
       public void EnumConvertValue(Byte[] raw, FreezeFrameItem item, bool throwException = true)
       {
           uint rawValue = 0;
           try
           {
               rawValue = this.ItemByteArrayToUInt32(raw, item);
               EnumConvertFromRaw((int)rawValue, item);
           }
           catch
           {
               if (throwException)
               {
                   // rawValue is still 0 here if ItemByteArrayToUInt32 itself failed, so a logged
                   // 0 does not prove the raw bytes held zero.
                   App.Log.Debug("ERROR in FreezeFrameDisplayAs EnumConvertValue(), rawValue=" + rawValue + ", item.id=" + item.Id + " (" + item.NameTag + ")");
                   throw;
               }
           }
       }
       /// <summary>
       /// With throwException false, any error from Convert is dropped without logging, and the
       /// item keeps whatever state Convert left.
       /// </summary>
       public void ConvertValue(Byte[] raw, FreezeFrameItem item, bool throwException = true)
       {
           try
           {
               Convert(raw, item);
           }
           catch
           {
               if (throwException)
                   throw;
           }
       }
       #endregion
   }
}
