/*
 * Hands a two-section MLPROXYLib license string to a static proxy object and completes the proxy's
 * numeric exchange. IntializeProtection creates the proxy and calls PutString only on its first
 * call. On every call it then runs UpdatePersonalProtection, which reads a pair of integers,
 * derives two values from them and writes all four back. Exceptions there are swallowed.
 */
using System;
using MLPROXYLib;

namespace SoldeNiaFrameIssueResolver
{
    public class StreamingPackLic
    {
        // StreamingPack License text
        private static string strLicInfo =
              "[MediaLooks]\n"
            + "License.ProductName=Streaming Pack\n"
            + "License.IssuedTo=SoldeNia Control Ltd.\n"
            + "License.CompanyID=COMPANY-ID-PLACEHOLDER\n"
            + "License.UUID={EC15BFC4-618E-4644-9E34-951001C3F549}\n"
            + "License.Key={LICENSE-KEY-PLACEHOLDER}\n"
            + "License.Name=MWriter Module\n"
            + "License.UpdateExpirationDate=June 16, 2026\n"
            + "License.Edition=dvb\n"
            + "License.AllowedModule=*.*\n"
            + "License.Signature=LICENSE-SIGNATURE-PLACEHOLDER\n\n"
            + "[MediaLooks]\n"
            + "License.ProductName=Streaming Pack\n"
            + "License.IssuedTo=SoldeNia Control Ltd.\n"
            + "License.CompanyID=COMPANY-ID-PLACEHOLDER\n"
            + "License.UUID={61988FE4-9014-4082-9DD3-F76FE274EBAD}\n"
            + "License.Key={LICENSE-KEY-PLACEHOLDER}\n"
            + "License.Name=MFWriter Module\n"
            + "License.UpdateExpirationDate=June 16, 2026\n"
            + "License.Edition=dvb\n"
            + "License.AllowedModule=*.*\n"
            + "License.Signature=LICENSE-SIGNATURE-PLACEHOLDER\n\n";

        /// <summary>
        /// Stays null until the first IntializeProtection call and is then shared by every later
        /// call.
        /// </summary>
        private static CoMLProxyClass m_objMLProxy;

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
        /// Parity of the set bits: 5 (binary 101) has two set bits and gives 0. An input of 0
        /// returns 0 without looping.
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

                m_objMLProxy.GetData(out iData, out iTime);

              
                // Long arithmetic keeps the products from overflowing int; each remainder is
                // negative when its input is negative.
                Int64 iL1 = ((iData * 62379133L) % 62257933);
                Int64 iL2 = ((iTime * 63601297L) % 51288079);
                uint uiBits = SummBits((uint)(iL1 + iL2));

                
                // With iData 24 and iTime 100 the product is (-5) * 1 = -5, which leaves a
                // remainder of -5. An iTime of 0 throws here, and the empty catch then skips
                // SetData.
                Int64 iValue = ((Int64)(iData - 29) * (iData - 23)) % iTime;

                int iRnd = (new Random()).Next(Int16.MaxValue);
                // The random offset, between 0 and 32766, is added when the parity is 1 and
                // subtracted when it is 0.
                int i32Val = (int)iValue + (iRnd * ((uiBits > 0) ? 1 : -1));

                m_objMLProxy.SetData(iData,iTime,(int)iValue,i32Val);
                
                
            }
            catch (Exception)
            {
            }
            
        }
    }
}
