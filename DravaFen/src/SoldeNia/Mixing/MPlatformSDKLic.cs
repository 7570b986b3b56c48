/*
 * Passes a block of MLPROXYLib license sections to a proxy object and then answers the proxy's
 * numeric exchange. IntializeProtection creates the static proxy once and gives it the whole text.
 * On every call it then runs UpdatePersonalProtection, which reads two integers from the proxy,
 * derives a value and a randomly offset, signed value from them, and writes all four back through
 * SetData. SummBits supplies the sign as a bit-count parity. Any exception in the exchange is
 * swallowed, so the caller sees no failure.
 */
using System;
using MLPROXYLib;

namespace SoldeNia.Mixing
{
    public class MPlatformSDKLic
    {
        /// <summary>
        /// Each section starts with a bracketed header and ends with a blank line; all sections are
        /// concatenated into one string and passed in a single PutString call.
        /// </summary>
        private static string strLicInfo = "[MediaLooks]\n" +
            "License.ProductName=MPlatform SDK\n" +
            "License.IssuedTo=SoldeNia Control Ltd.\n" +
            "License.CompanyID=COMPANY-ID-PLACEHOLDER\n" +
            "License.UUID={70AD058E-0642-430A-B58C-C803164B5D19}\n" +
            "License.Key={LICENSE-KEY-PLACEHOLDER}\n" +
            "License.Name=MPlaylist Module\n" +
            "License.UpdateExpirationDate=June 16, 2026\n" +
            "License.Edition=Standard\n" +
            "License.AllowedModule=*.*\n" +
            "License.Signature=LICENSE-SIGNATURE-PLACEHOLDER\n\n" +
            "[MediaLooks]\n" +
            "License.ProductName=MPlatform SDK\n" +
            "License.IssuedTo=SoldeNia Control Ltd.\n" +
            "License.CompanyID=COMPANY-ID-PLACEHOLDER\n" +
            "License.UUID={A1017237-37C9-43A4-AD4A-8F4B0FD395F4}\n" +
            "License.Key={LICENSE-KEY-PLACEHOLDER}\n" +
            "License.Name=MFile Module\n" +
            "License.UpdateExpirationDate=June 16, 2026\n" +
            "License.Edition=Standard\n" +
            "License.AllowedModule=*.*\n" +
            "License.Signature=LICENSE-SIGNATURE-PLACEHOLDER\n\n" +
            "[MediaLooks]\n" +
            "License.ProductName=MPlatform SDK\n" +
            "License.IssuedTo=SoldeNia Control Ltd.\n" +
            "License.CompanyID=COMPANY-ID-PLACEHOLDER\n" +
            "License.UUID={EB01017B-C25A-4357-88CA-ED8F440A421B}\n" +
            "License.Key={LICENSE-KEY-PLACEHOLDER}\n" +
            "License.Name=MLive Module\n" +
            "License.UpdateExpirationDate=June 16, 2026\n" +
            "License.Edition=Standard\n" +
            "License.AllowedModule=*.*\n" +
            "License.Signature=LICENSE-SIGNATURE-PLACEHOLDER\n\n" +
            "[MediaLooks]\n" +
            "License.ProductName=MPlatform SDK\n" +
            "License.IssuedTo=SoldeNia Control Ltd.\n" +
            "License.CompanyID=COMPANY-ID-PLACEHOLDER\n" +
            "License.UUID={62FA677E-7FC9-4CFA-9717-2E596D8DE159}\n" +
            "License.Key={LICENSE-KEY-PLACEHOLDER}\n" +
            "License.Name=MRenderer Module\n" +
            "License.UpdateExpirationDate=June 16, 2026\n" +
            "License.Edition=Standard\n" +
            "License.AllowedModule=*.*\n" +
            "License.Signature=LICENSE-SIGNATURE-PLACEHOLDER\n\n" +
            "[MediaLooks]\n" +
            "License.ProductName=MPlatform SDK\n" +
            "License.IssuedTo=SoldeNia Control Ltd.\n" +
            "License.CompanyID=COMPANY-ID-PLACEHOLDER\n" +
            "License.UUID={12AD2836-9E45-4AC5-BC76-7010A12DE37D}\n" +
            "License.Key={LICENSE-KEY-PLACEHOLDER}\n" +
            "License.Name=MTransportDS Module\n" +
            "License.UpdateExpirationDate=June 16, 2026\n" +
            "License.Edition=Standard\n" +
            "License.AllowedModule=*.*\n" +
            "License.Signature=LICENSE-SIGNATURE-PLACEHOLDER\n\n" +
            "[MediaLooks]\n" +
            "License.ProductName=MPlatform SDK\n" +
            "License.IssuedTo=SoldeNia Control Ltd.\n" +
            "License.CompanyID=COMPANY-ID-PLACEHOLDER\n" +
            "License.UUID={1A09CF51-E3F7-48F6-AEAC-9BD867BF8E1B}\n" +
            "License.Key={LICENSE-KEY-PLACEHOLDER}\n" +
            "License.Name=MMixer Module (BETA)\n" +
            "License.UpdateExpirationDate=June 16, 2026\n" +
            "License.Edition=Standard\n" +
            "License.AllowedModule=*.*\n" +
            "License.Signature=LICENSE-SIGNATURE-PLACEHOLDER\n\n" +
            "[MediaLooks]\n" +
            "License.ProductName=MPlatform SDK\n" +
            "License.IssuedTo=SoldeNia Control Ltd.\n" +
            "License.CompanyID=COMPANY-ID-PLACEHOLDER\n" +
            "License.UUID={F29B50C7-7875-41AC-B202-C9332A1AA4AD}\n" +
            "License.Key={LICENSE-KEY-PLACEHOLDER}\n" +
            "License.Name=MediaLooks Character Generator\n" +
            "License.UpdateExpirationDate=June 16, 2026\n" +
            "License.Edition=Professional\n" +
            "License.AllowedModule=*.*\n" +
            "License.Signature=LICENSE-SIGNATURE-PLACEHOLDER\n\n" +
            "[MediaLooks]\n" +
            "License.ProductName=MPlatform SDK\n" +
            "License.IssuedTo=SoldeNia Control Ltd.\n" +
            "License.CompanyID=COMPANY-ID-PLACEHOLDER\n" +
            "License.UUID={123E8780-B26D-49FA-8FC9-6ED1ED24D800}\n" +
            "License.Key={LICENSE-KEY-PLACEHOLDER}\n" +
            "License.Name=MPlatform Module\n" +
            "License.UpdateExpirationDate=June 16, 2026\n" +
            "License.Edition=Standard\n" +
            "License.AllowedModule=*.*\n" +
            "License.Signature=LICENSE-SIGNATURE-PLACEHOLDER\n\n" +
            "[MediaLooks]\n" +
            "License.ProductName=MPlatform SDK\n" +
            "License.IssuedTo=SoldeNia Control Ltd.\n" +
            "License.CompanyID=COMPANY-ID-PLACEHOLDER\n" +
            "License.UUID={BB3F9A76-B11A-430E-91DE-EE369AD2634F}\n" +
            "License.Key={LICENSE-KEY-PLACEHOLDER}\n" +
            "License.Name=Medialooks DXGI Screen Capture\n" +
            "License.UpdateExpirationDate=June 16, 2026\n" +
            "License.Edition=Standard\n" +
            "License.AllowedModule=*.*\n" +
            "License.Signature=LICENSE-SIGNATURE-PLACEHOLDER\n\n" +
            "[MediaLooks]\n" +
            "License.ProductName=MPlatform SDK\n" +
            "License.IssuedTo=SoldeNia Control Ltd.\n" +
            "License.CompanyID=COMPANY-ID-PLACEHOLDER\n" +
            "License.UUID={4AC82705-6D80-4815-80AA-765054B2E949}\n" +
            "License.Key={LICENSE-KEY-PLACEHOLDER}\n" +
            "License.Name=MWebRTC module\n" +
            "License.UpdateExpirationDate=June 16, 2026\n" +
            "License.Edition=Standard\n" +
            "License.AllowedModule=*.*\n" +
            "License.Signature=LICENSE-SIGNATURE-PLACEHOLDER\n\n" +
            "[MediaLooks]\n" +
            "License.ProductName=MPlatform SDK\n" +
            "License.IssuedTo=SoldeNia Control Ltd.\n" +
            "License.CompanyID=COMPANY-ID-PLACEHOLDER\n" +
            "License.UUID={53C0F3D9-9DA2-4A73-AB57-7EB45F678523}\n" +
            "License.Key={LICENSE-KEY-PLACEHOLDER}\n" +
            "License.Name=Delay internal module\n" +
            "License.UpdateExpirationDate=June 16, 2026\n" +
            "License.Edition=Standard\n" +
            "License.AllowedModule=*.*\n" +
            "License.Signature=LICENSE-SIGNATURE-PLACEHOLDER\n\n";

        /// <summary>
        /// Static and shared by all callers; null until the first IntializeProtection call, after
        /// which it is reused, so the license text is given to the proxy only once per process.
        /// </summary>
        private static CoMLProxyClass m_objMLProxy;

        /// <summary>
        /// Can be called repeatedly: construction and PutString happen only on the first call,
        /// while the data exchange below runs on every call.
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
        /// Returns 1 when _nValue has an odd number of set bits and 0 when it has an even number.
        /// For 6 (binary 110) it returns 0, and for 7 (binary 111) it returns 1. Zero skips the
        /// loop and returns 0.
        /// </summary>
        private static uint SummBits(uint _nValue)
        {
            uint nVal = 0;

            while (_nValue > 0)
            {
                // Adds the lowest bit, and the shift brings the next bit down; the loop stops once
                // no set bits remain, so it runs at most 32 times.
                nVal += (_nValue & 1);
                _nValue >>= 1;
            }

            return (nVal % 2);
        }


        /// <summary>
        /// GetData must come first because every value written by SetData is computed from the pair
        /// it returns.
        /// </summary>
        private static void UpdatePersonalProtection()
        {
            try
            {
                int iData,
                    iTime;

                m_objMLProxy.GetData(out iData, out iTime);


                // The L suffix makes the multiplication 64-bit, so a large iData cannot overflow
                // before the modulo. The remainder keeps the sign of iData, because C# % takes the
                // sign of the dividend.
                Int64 iL1 = (iData * 62379133L % 62257933);
                Int64 iL2 = (iTime * 63601297L % 51288079);
                // Casting to uint reinterprets a negative sum as its two's-complement bit pattern
                // before the parity is taken.
                uint uiBits = SummBits((uint)(iL1 + iL2));


                // For iData 30 and iTime 10 this gives (1 * 7) % 10 = 7. For iData 25 the product
                // is -4 * 2 = -8, and the remainder stays negative. An iTime of 0 throws
                // DivideByZeroException, which the catch absorbs, so SetData is skipped.
                Int64 iValue = (Int64)(iData - 29) * (iData - 23) % iTime;

                // Next excludes its bound, so the offset runs from 0 to 32766.
                int iRnd = (new Random()).Next(Int16.MaxValue);
                // Parity picks the sign: with iValue 7 and iRnd 500, odd parity gives 507 and even
                // parity gives -493.
                int i32Val = (int)iValue + iRnd * ((uiBits > 0) ? 1 : -1);

                m_objMLProxy.SetData(iData, iTime, (int)iValue, i32Val);
            }
            catch (Exception)
            {
            }
        }
    }
}
