/*
 * Gives a static MLPROXYLib proxy a three-section license string and answers the numeric exchange
 * the proxy offers. The first IntializeProtection call builds the proxy and hands it the text.
 * Every call then reads two integers with GetData and derives a value from them. That value is
 * offset by a random amount whose sign depends on a bit-count parity, and all four numbers are
 * returned through SetData. Errors in the exchange are caught and ignored.
 */
using System;
using MLPROXYLib;

namespace SoldeNiaInspector
{
    public class DecoderlibLic
    {
        /// <summary>
        /// Three sections, each opening with a bracketed header and closing with a blank line,
        /// joined into one string for a single PutString call.
        /// </summary>
        private static string strLicInfo = "[MediaLooks]\n" +
            "License.ProductName=Decoder lib\n" +
            "License.IssuedTo=SoldeNia Control Ltd.\n" +
            "License.CompanyID=COMPANY-ID-PLACEHOLDER\n" +
            "License.UUID={70AD058E-0642-430A-B58C-C803164B5D19}\n" +
            "License.Key={LICENSE-KEY-PLACEHOLDER}\n" +
            "License.Name=MPlaylist Module\n" +
            "License.UpdateExpirationDate=June 16, 2026\n" +
            "License.Edition=MDecoders\n" +
            "License.AllowedModule=*.*\n" +
            "License.Signature=LICENSE-SIGNATURE-PLACEHOLDER\n\n" +
            "[MediaLooks]\n" +
            "License.ProductName=Decoder lib\n" +
            "License.IssuedTo=SoldeNia Control Ltd.\n" +
            "License.CompanyID=COMPANY-ID-PLACEHOLDER\n" +
            "License.UUID={A1017237-37C9-43A4-AD4A-8F4B0FD395F4}\n" +
            "License.Key={LICENSE-KEY-PLACEHOLDER}\n" +
            "License.Name=MFile Module\n" +
            "License.UpdateExpirationDate=June 16, 2026\n" +
            "License.Edition=MDecoders\n" +
            "License.AllowedModule=*.*\n" +
            "License.Signature=LICENSE-SIGNATURE-PLACEHOLDER\n\n" +
            "[MediaLooks]\n" +
            "License.ProductName=Decoder lib\n" +
            "License.IssuedTo=SoldeNia Control Ltd.\n" +
            "License.CompanyID=COMPANY-ID-PLACEHOLDER\n" +
            "License.UUID={1A09CF51-E3F7-48F6-AEAC-9BD867BF8E1B}\n" +
            "License.Key={LICENSE-KEY-PLACEHOLDER}\n" +
            "License.Name=MMixer Module (BETA)\n" +
            "License.UpdateExpirationDate=June 16, 2026\n" +
            "License.Edition=MDecoders\n" +
            "License.AllowedModule=*.*\n" +
            "License.Signature=LICENSE-SIGNATURE-PLACEHOLDER\n\n";

        /// <summary>
        /// Null until first use, then kept for the life of the process, so later calls reuse the
        /// same proxy.
        /// </summary>
        private static CoMLProxyClass m_objMLProxy;

        /// <summary>
        /// Repeat calls skip construction and PutString but still rerun the exchange.
        /// </summary>
        public static void IntializeProtection()
        {
            if (m_objMLProxy == null)
            {
                m_objMLProxy = new CoMLProxyClass();
                m_objMLProxy.PutString(strLicInfo);
            }
            UpdatePersonalProtection();
        }

        /// <summary>
        /// Counts set bits and returns their count mod 2: 11 (binary 1011) has three and returns 1.
        /// </summary>
        private static uint SummBits(uint _nValue)
        {
            uint nVal = 0;

            while (_nValue > 0)
            {
                nVal += (_nValue & 1);
                _nValue >>= 1;
            }

            return (nVal % 2);
        }

        private static void UpdatePersonalProtection()
        {
            try
            {
                int iData,
                    iTime;

                // Must precede the arithmetic, since every value written back is computed from
                // this pair.
                m_objMLProxy.GetData(out iData, out iTime);


                Int64 iL1 = (iData * 62379133L % 62257933);
                Int64 iL2 = (iTime * 63601297L % 51288079);
                uint uiBits = SummBits((uint)(iL1 + iL2));


                // With iData 40 and iTime 50: 11 * 17 = 187, and 187 % 50 = 37. A zero iTime
                // throws, and the catch then leaves SetData uncalled.
                Int64 iValue = (Int64)(iData - 29) * (iData - 23) % iTime;

                int iRnd = (new Random()).Next(Int16.MaxValue);
                // With iValue 37 and iRnd 100, parity 1 gives 137 and parity 0 gives -63.
                int i32Val = (int)iValue + iRnd * ((uiBits > 0) ? 1 : -1);

                m_objMLProxy.SetData(iData, iTime, (int)iValue, i32Val);
            }
            catch (Exception)
            {
            }
        }
    }
}
