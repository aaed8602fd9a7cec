// Stand-in for MediaFoundation's transform enumeration: no Media Foundation transform is ever found.
using System;

namespace MediaFoundation
{
    public enum HResult
    {
        S_OK = 0
    }

    [Flags]
    public enum MFT_EnumFlag
    {
        SyncMFT = 0x1,
        AsyncMFT = 0x2,
        Hardware = 0x4,
        SortAndFilter = 0x40
    }

    public class MFTRegisterTypeInfo
    {
        public Guid guidMajorType;

        public Guid guidSubtype;
    }

    public interface IMFActivate
    {
        HResult GetAllocatedString(Guid guidKey, out string ppwszValue, out int pcchLength);
    }

    public static class MFTransformCategory
    {
        public static readonly Guid MFT_CATEGORY_VIDEO_ENCODER = new Guid("f79eac7d-e545-4387-bdee-d647d7bde42a");
    }

    public static class MFMediaType
    {
        public static readonly Guid Video = new Guid("73646976-0000-0010-8000-00AA00389B71");

        public static readonly Guid H264 = new Guid("34363248-0000-0010-8000-00AA00389B71");
    }

    public static class MFAttributesClsid
    {
        public static readonly Guid MFT_FRIENDLY_NAME_Attribute = new Guid("314ffbae-5b41-4c95-9c19-4e7d586face3");
    }

    public static class MFExtern
    {
        /// <summary>
        /// Enumerates the transforms of a category; without the device API none is found.
        /// </summary>
        public static HResult MFTEnumEx(Guid guidCategory, MFT_EnumFlag flags, MFTRegisterTypeInfo pInputType, MFTRegisterTypeInfo pOutputType, out IMFActivate[] pppMFTActivate, out int pnumMFTActivate)
        {
            pppMFTActivate = new IMFActivate[0];
            pnumMFTActivate = 0;
            return HResult.S_OK;
        }
    }
}

namespace MediaFoundation.Misc
{
    public static class MFError
    {
        /// <summary>
        /// For any negative code this throws a COMException with one fixed message, where
        /// MediaFoundation.NET puts the text for that code; HResult here defines only S_OK.
        /// </summary>
        public static void ThrowExceptionForHR(HResult hr)
        {
            if (hr < 0)
            {
                throw new System.Runtime.InteropServices.COMException("Media Foundation call failed.", (int)hr);
            }
        }
    }
}
