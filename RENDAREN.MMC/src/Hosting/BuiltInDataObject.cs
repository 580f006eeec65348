/*
 * Serves a built-in snap-in node's identity to COM callers as a read-only data object. Four
 * clipboard formats are registered once, and DataFor turns a requested format id into bytes: raw
 * 16-byte GUIDs or null-terminated UTF-16 text. GetData copies those bytes into a new HGLOBAL that
 * the caller takes over. GetDataHere copies them into an HGLOBAL the caller supplies, and
 * QueryGetData answers the same check without copying. Writing, enumerating and advising are
 * refused with E_NOTIMPL.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using RENDAREN.MMC.Native;
using IDataObject = System.Runtime.InteropServices.ComTypes.IDataObject;

namespace RENDAREN.MMC.Hosting;

/// <summary>
/// The data objects the built-in snap-ins hand out, implementing <see cref="IDataObject"/>
/// directly.
/// <para>
/// It offers its formats as classic HGLOBAL copies: CCF_NODETYPE is the node guid,
/// CCF_SZNODETYPE the same guid in text form, CCF_DISPLAY_NAME the node's name and
/// CCF_SNAPIN_CLASSID the snap-in's class id.
/// </para>
/// </summary>
internal sealed class BuiltInDataObject : IDataObject
{
    /// <summary>
    /// HRESULTs are written as their hex bit patterns, and the unchecked cast is needed because
    /// each exceeds int.MaxValue.
    /// </summary>
    private const int DV_E_FORMATETC = unchecked((int) 0x80040064);
    private const int DV_E_TYMED = unchecked((int) 0x80040069);
    private const int STG_E_MEDIUMFULL = unchecked((int) 0x80030070);
    private const int E_NOTIMPL = unchecked((int) 0x80004001);

    /// <summary>
    /// Registering the same name always yields the same id across processes, so these match the ids
    /// other components register for these names.
    /// </summary>
    private static readonly short NodeTypeFormat = Format("CCF_NODETYPE");
    private static readonly short NodeTypeTextFormat = Format("CCF_SZNODETYPE");
    private static readonly short DisplayNameFormat = Format("CCF_DISPLAY_NAME");
    private static readonly short SnapInClassFormat = Format("CCF_SNAPIN_CLASSID");

    public BuiltInDataObject(BuiltInSnapIn owner, nint cookie)
    {
        this.Owner = owner;
        this.Cookie = cookie;
    }

    /// <summary>The snap-in the data describes.</summary>
    public BuiltInSnapIn Owner { get; }

    public nint Cookie { get; }

    /// <summary>
    /// Registered format ids lie above short.MaxValue, so the unchecked cast wraps them to the same
    /// bit pattern that FORMATETC.cfFormat carries as a short.
    /// </summary>
    private static short Format(string name) => unchecked((short) Win32.RegisterClipboardFormat(name));

    /// <summary>The bytes offered for a clipboard format, or null when it is not offered.</summary>
    private byte[]? DataFor(short format)
    {
        // A one-character terminator is appended before encoding, so "Disk" becomes 10 bytes: 4
        // characters plus the null, at 2 bytes each.
        static byte[] Text(string text) => Encoding.Unicode.GetBytes(text + "\0");

        if (format == NodeTypeFormat)
        {
            return this.Owner.NodeType.ToByteArray();
        }

        if (format == SnapInClassFormat)
        {
            return this.Owner.Clsid.ToByteArray();
        }

        if (format == NodeTypeTextFormat)
        {
            // The "B" form is braced, giving 38 characters, or 78 bytes with the terminator.
            return Text(this.Owner.NodeType.ToString("B").ToUpperInvariant());
        }

        if (format == DisplayNameFormat)
        {
            return Text(this.Owner.Name);
        }

        return null;
    }

    #region IDataObject

    public void GetData(ref FORMATETC format, out STGMEDIUM medium)
    {
        // tymed is a bit mask of the media the caller accepts, so any mask containing HGLOBAL
        // passes and nothing is allocated otherwise.
        if ((format.tymed & TYMED.TYMED_HGLOBAL) == 0)
        {
            throw new COMException("Only HGLOBAL.", DV_E_TYMED);
        }

        var data = this.DataFor(format.cfFormat) ?? throw new COMException("Format not offered.", DV_E_FORMATETC);
        nint memory = Win32.GlobalAlloc(Win32.GMEM_MOVEABLE, (nuint) data.Length);
        if (memory == nint.Zero)
        {
            throw new OutOfMemoryException();
        }

        nint target = Win32.GlobalLock(memory);
        Marshal.Copy(data, 0, target, data.Length);
        Win32.GlobalUnlock(memory);

        // With pUnkForRelease null, the receiver owns the HGLOBAL and frees it when it releases
        // the medium.
        medium = new STGMEDIUM
        {
            tymed = TYMED.TYMED_HGLOBAL,
            unionmember = memory,
            pUnkForRelease = null,
        };
    }

    public void GetDataHere(ref FORMATETC format, ref STGMEDIUM medium)
    {
        // Here the caller owns the memory, so it must already be a non-null HGLOBAL.
        if (medium.tymed != TYMED.TYMED_HGLOBAL || medium.unionmember == nint.Zero)
        {
            throw new COMException("Only HGLOBAL.", DV_E_TYMED);
        }

        var data = this.DataFor(format.cfFormat) ?? throw new COMException("Format not offered.", DV_E_FORMATETC);
        // GlobalSize can exceed the size that was asked for, so only a shortfall is refused and
        // any bytes past the data are left as they were.
        if ((long) Win32.GlobalSize(medium.unionmember) < data.Length)
        {
            throw new COMException("The medium is too small.", STG_E_MEDIUMFULL);
        }

        nint target = Win32.GlobalLock(medium.unionmember);
        // The unlock sits in finally so a failing copy cannot leave the caller's block locked.
        try
        {
            Marshal.Copy(data, 0, target, data.Length);
        }
        finally
        {
            Win32.GlobalUnlock(medium.unionmember);
        }
    }

    public int QueryGetData(ref FORMATETC format)
    {
        // The format is checked before the medium, so a request that is wrong on both counts
        // reports DV_E_FORMATETC; 0 is S_OK.
        if (this.DataFor(format.cfFormat) == null)
        {
            return DV_E_FORMATETC;
        }

        return (format.tymed & TYMED.TYMED_HGLOBAL) != 0 ? 0 : DV_E_TYMED;
    }

    public int GetCanonicalFormatEtc(ref FORMATETC formatIn, out FORMATETC formatOut)
    {
        // The out parameter must be assigned even when the call is not supported.
        formatOut = formatIn;
        return E_NOTIMPL;
    }

    public void SetData(ref FORMATETC formatIn, ref STGMEDIUM medium, bool release) =>
        throw new COMException("Read-only.", E_NOTIMPL);

    // Formats are not enumerable; QueryGetData tells a caller what is offered.
    public IEnumFORMATETC EnumFormatEtc(DATADIR direction) => throw new COMException("Not enumerable.", E_NOTIMPL);

    public int DAdvise(ref FORMATETC pFormatetc, ADVF advf, IAdviseSink adviseSink, out int connection)
    {
        connection = 0;
        return E_NOTIMPL;
    }

    public void DUnadvise(int connection) => throw new COMException("No advises.", E_NOTIMPL);

    public int EnumDAdvise(out IEnumSTATDATA? enumAdvise)
    {
        enumAdvise = null;
        return E_NOTIMPL;
    }

    #endregion
}
