/*
 * Win32 message numbers and structures for asking a rich edit control to format a range of text.
 * FORMATRANGE embeds RECT and CHARRANGE, so the field order must mirror the native layout.
 */
using System;

namespace TalriVia
{
    internal enum WINDOWS_MESSAGE
    {
        WM_USER = 1024,
        /// <summary>
        /// WM_USER plus 57, which is 1081.
        /// </summary>
        EM_FORMATRANGE = 0x0400 + 57
    }
    
    internal struct FORMATRANGE
    {
        public IntPtr hdc;
        public IntPtr hdcTarget;
        public RECT rc;
        public RECT rcPage;
        public CHARRANGE chrg;
    }
    
    internal struct CHARRANGE
    {
        public int cpMin;
        public int cpMax;
    }
    
    internal struct SIZE
    {
        public int cx;
        public int cy;
    }
    
    internal struct RECT
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }
}
