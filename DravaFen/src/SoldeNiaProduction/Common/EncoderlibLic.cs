/*
 * Registers a three-section license string with a static MLPROXYLib proxy, then performs the
 * proxy's integer exchange. IntializeProtection constructs the proxy and calls PutString only when
 * none exists yet. It runs UpdatePersonalProtection on each call, which reads two numbers and
 * computes a remainder from them. A random offset with a parity-chosen sign is applied to that
 * remainder, and the original pair, the remainder and the offset result are written back. Any
 * exception inside the exchange is discarded.
 */
using MLPROXYLib;
using System;

namespace SoldeNiaProduction.Common
{
    public class EncoderlibLic
    {
        private static string strLicInfo = "[MediaLooks]\n" +
            "License.ProductName=Encoder lib\n" +
            "License.IssuedTo=SoldeNia Control Ltd.\n" +
            "License.CompanyID=COMPANY-ID-PLACEHOLDER\n" +
            "License.UUID={62FA677E-7FC9-4CFA-9717-2E596D8DE159}\n" +
            "License.Key={LICENSE-KEY-PLACEHOLDER}\n" +
            "License.Name=MRenderer Module\n" +
            "License.UpdateExpirationDate=June 16, 2026\n" +
            "License.Edition=MWriter\n" +
            "License.AllowedModule=*.*\n" +
            "License.Signature=LICENSE-SIGNATURE-PLACEHOLDER\n\n" +
            "[MediaLooks]\n" +
            "License.ProductName=Encoder lib\n" +
            "License.IssuedTo=SoldeNia Control Ltd.\n" +
            "License.CompanyID=COMPANY-ID-PLACEHOLDER\n" +
            "License.UUID={EC15BFC4-618E-4644-9E34-951001C3F549}\n" +
            "License.Key={LICENSE-KEY-PLACEHOLDER}\n" +
            "License.Name=MWriter Module\n" +
            "License.UpdateExpirationDate=June 16, 2026\n" +
            "License.Edition=MWriter\n" +
            "License.AllowedModule=*.*\n" +
            "License.Signature=LICENSE-SIGNATURE-PLACEHOLDER\n\n" +
            "[MediaLooks]\n" +
            "License.ProductName=Encoder lib\n"+
            "License.IssuedTo=SoldeNia Control Ltd.\n" +
            "License.CompanyID=COMPANY-ID-PLACEHOLDER\n" +
            "License.UUID={4AC82705-6D80-4815-80AA-765054B2E949}\n" +
            "License.Key={LICENSE-KEY-PLACEHOLDER}\n" +
            "License.Name=MWebRTC module\n" +
            "License.UpdateExpirationDate=June 16, 2026\n" +
            "License.Edition=Standard gpu_h264\n" +
            "License.AllowedModule=*.*\n" +
            "License.Signature=LICENSE-SIGNATURE-PLACEHOLDER\n\n";

        /// <summary>
        /// Created lazily by the first IntializeProtection call and shared by all later calls.
        /// </summary>
        private static CoMLProxyClass m_objMLProxy;

        /// <summary>
        /// Calling again does not resend the license text; only the exchange is repeated.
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
        /// Even-or-odd test on the number of one bits: 12 (binary 1100) has two and returns 0.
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

                // The pair read here feeds every value written back, so it has to come first.
                m_objMLProxy.GetData(out iData, out iTime);


                Int64 iL1 = (iData * 62379133L % 62257933);
                Int64 iL2 = (iTime * 63601297L % 51288079);
                uint uiBits = SummBits((uint)(iL1 + iL2));


                // With iData 20 and iTime 7: (-9) * (-3) = 27, and 27 % 7 = 6. The 64-bit cast
                // keeps the product from overflowing, and an iTime of 0 throws into the empty
                // catch.
                Int64 iValue = (Int64)(iData - 29) * (iData - 23) % iTime;

                int iRnd = (new Random()).Next(Int16.MaxValue);
                // With iValue 6 and iRnd 1000, odd parity gives 1006 and even parity gives -994.
                int i32Val = (int)iValue + iRnd * ((uiBits > 0) ? 1 : -1);

                m_objMLProxy.SetData(iData, iTime, (int)iValue, i32Val);
            }
            catch (Exception)
            {
            }
        }
    }
}
