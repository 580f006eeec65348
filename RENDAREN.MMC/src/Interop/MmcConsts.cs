/*
 * Holds the flag and sentinel values the interop code exchanges with MMC: scope and result item
 * mask bits, reserved cookies, list-view and menu flags, and context-menu insertion points. The
 * cookies are static readonly rather than const because IntPtr cannot be const.
 */
using System;

namespace RENDAREN.MMC.Interop
{
    internal static class MmcConsts
    {
        /// <summary>
        /// SCOPEDATAITEM mask bits; BuiltInSnapIn.GetDisplayInfo fills the name only when SDI_STR
        /// is set.
        /// </summary>
        public const uint SDI_STR = 0x0002;
        public const uint SDI_IMAGE = 0x0004;
        public const uint SDI_OPENIMAGE = 0x0008;
        public const uint SDI_STATE = 0x0010;
        public const uint SDI_PARAM = 0x0020;
        public const uint SDI_CHILDREN = 0x0040;
        
        /// <summary>
        /// SDI_PARENT is zero, so a bitwise test cannot detect it; it is what remains when no other
        /// position bit is set.
        /// </summary>
        public const uint SDI_PARENT = 0x00000000;
        public const uint SDI_PREVIOUS = 0x10000000;
        public const uint SDI_NEXT = 0x20000000;
        public const uint SDI_FIRST = 0x08000000;
       
        public static readonly IntPtr MMC_CALLBACK = new IntPtr(-1);
        public static readonly IntPtr MMC_MULTI_SELECT_COOKIE = new IntPtr(-2);
        public static readonly IntPtr MMC_WINDOW_COOKIE = new IntPtr(-3);

        /// <summary>
        /// Result-item bits reuse some scope-bit numbers with other meanings (0x0008 is
        /// SDI_OPENIMAGE here but RDI_STATE), so the two sets must not be mixed.
        /// </summary>
        public const uint RDI_STR = 0x0002;
        public const uint RDI_IMAGE = 0x0004;
        public const uint RDI_STATE = 0x0008;
        public const uint RDI_PARAM = 0x0010;
        public const uint RDI_INDEX = 0x0020;
        public const uint RDI_INDENT = 0x0040;
        
        public const int MMCLV_AUTO = -1;
        public const int MMCLV_NOICON = -1;

        public const int MF_GRAYED = 0x00000001;
        public const int MF_CHECKED = 0x00000008; 
        public const int MF_POPUP = 0x00000010;

        public const int CCM_INSERTIONALLOWED_TOP = 0x00000001;  
        public const int CCM_INSERTIONALLOWED_NEW = 0x00000002;   
        public const int CCM_INSERTIONALLOWED_TASK = 0x00000004; 
        public const int CCM_INSERTIONALLOWED_VIEW = 0x00000008;  

        /// <summary>
        /// These values exceed int's range as hex literals, so unchecked casts keep their bit
        /// patterns.
        /// </summary>
        public const int CCM_INSERTIONPOINTID_ROOT_MENU = (unchecked((int)0x80000000));
        public const int CCM_INSERTIONPOINTID_3RDPARTY_NEW = (unchecked((int)0x90000001));
        public const int CCM_INSERTIONPOINTID_3RDPARTY_TASK = (unchecked((int)0x90000002));
        public const int CCM_INSERTIONPOINTID_PRIMARY_TOP = (unchecked((int)0xA0000000));
        public const int CCM_INSERTIONPOINTID_PRIMARY_NEW = (unchecked((int)0xA0000001));
        public const int CCM_INSERTIONPOINTID_PRIMARY_TASK = (unchecked((int)0xA0000002));
        public const int CCM_INSERTIONPOINTID_PRIMARY_VIEW = (unchecked((int)0xA0000003));

        public const int CCM_SPECIAL_SEPARATOR = 1;
        public const int CCM_SPECIAL_SUBMENU = 2;
        public const int CCM_SPECIAL_DEFAULT_ITEM = 4;
        public const int CCM_SPECIAL_INSERTION_POINT = 8;
    }
}
