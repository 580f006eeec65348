using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Forms;
using RENDAREN.MMC.Interop;
using RENDAREN.MMC.Native;
using IDataObject = System.Runtime.InteropServices.ComTypes.IDataObject;

namespace RENDAREN.MMC.Hosting
{
    /// <summary>
    /// Factory for MMC's built-in snap-ins, recognized by the CLSID they are saved under.
    /// </summary>
    internal static class BuiltInSnapIns
    {
        /// <summary>
        /// The automatic folder node's CLSID.
        /// </summary>
        public static readonly Guid FolderClsid = new Guid("{C96401CC-0E17-11D3-885B-00C04F72C717}");

        /// <summary>
        /// MMC's ActiveX control node's CLSID.
        /// </summary>
        public static readonly Guid ActiveXClsid = new Guid("{C96401CF-0E17-11D3-885B-00C04F72C717}");

        /// <summary>
        /// MMC's URL link node's CLSID.
        /// </summary>
        public static readonly Guid LinkClsid = new Guid("{C96401D1-0E17-11D3-885B-00C04F72C717}");

        /// <summary>
        /// Creates a built-in snap-in from a record, or returns <c>null</c> for any other CLSID.
        /// </summary>
        /// <param name="info">The registry record.</param>
        /// <returns>The snap-in, or <c>null</c> when the CLSID is not built in.</returns>
        public static IComponentData TryCreate(SnapInInfo info)
        {
            if (info.Clsid == FolderClsid)
            {
                return new BuiltInFolder(info.Name);
            }

            if (info.Clsid == ActiveXClsid)
            {
                return new BuiltInActiveX(info.Name);
            }

            if (info.Clsid == LinkClsid)
            {
                return new BuiltInLink(info.Name);
            }

            return null;
        }
    }

    /// <summary>
    /// A snap-in implemented by the host itself: persistence, naming and identification.  Its name and an optional data string are kept
    /// in the console's string table, and the stream holds only a version, a size and the string-table ids.
    /// </summary>
    internal abstract class BuiltInSnapIn : IComponentData, IPersistStreamImplementation, IHostAddWizard
    {
        /// <summary>
        /// The version of this persistence layout.
        /// </summary>
        private const int StreamVersion = 1;

        /// <summary>
        /// The record's size: version, size, a reserved word, and the name and data string ids.
        /// </summary>
        private const int StreamSize = 20;

        /// <summary>
        /// COM success.
        /// </summary>
        private const int S_OK = 0;

        /// <summary>
        /// COM success, with a negative answer -- IPersist's "is dirty" reads this.
        /// </summary>
        private const int S_FALSE = 1;

        /// <summary>
        /// The console handed over by MMC, through which string-table entries are exchanged.
        /// </summary>
        private object _console;

        /// <summary>
        /// The CoTaskMem string GetDisplayInfo hands MMC, reused while the name does not change.
        /// </summary>
        private IntPtr _namePointer;

        /// <summary>
        /// Set on every change.
        /// </summary>
        private bool _dirty;

        /// <summary>
        /// The name's string-table id -- -1 while none.
        /// </summary>
        private int _nameId = -1;

        /// <summary>
        /// The associated data string's string-table id -- -1 while there is none.
        /// </summary>
        private int _dataId = -1;

        /// <summary>
        /// Initializes a new instance of the <see cref="BuiltInSnapIn"/> class.
        /// </summary>
        /// <param name="clsid">The CLSID the snap-in is saved under and re-created from.</param>
        /// <param name="nodeType">The fixed node-type GUID describing the nodes it produces.</param>
        /// <param name="name">The initial name.</param>
        protected BuiltInSnapIn(Guid clsid, Guid nodeType, string name)
        {
            Clsid = clsid;
            NodeType = nodeType;
            Name = name;
        }

        /// <summary>
        /// The snap-in's CLSID.
        /// </summary>
        public Guid Clsid { get; }

        /// <summary>
        /// Gets the fixed node-type GUID describing the nodes this snap-in produces.
        /// </summary>
        public Guid NodeType { get; }

        /// <summary>
        /// The name the snap-in tree shows.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// A node's optional associated data string saved with it -- a link's address, an ActiveX control's moniker.  <c>null</c> when none.
        /// </summary>
        public string Data { get; protected set; }

        /// <summary>
        /// The name all snap-ins show by.
        /// </summary>
        public string DisplayName => Name;

        /// <summary>
        /// Runs the snap-in's add wizard before the new snap-in is added.  The base does nothing and succeeds.
        /// </summary>
        /// <param name="owner">The console's parent window.</param>
        /// <returns>Whether the snap-in is to be added.</returns>
        public virtual bool RunAddWizard(IWin32Window owner) => true;

        /// <summary>
        /// Sets the name and data an add wizard chose, marking them for saving.
        /// </summary>
        /// <param name="name">The snap-in's name.</param>
        /// <param name="data">The snap-in's saved data.</param>
        protected void SetFromWizard(string name, string data)
        {
            Name = name;
            Data = data;
            _dirty = true;
        }

        /// <summary>
        /// Gets the result view type MMC builds for the node; by default the saved data string.
        /// </summary>
        public virtual string ResultViewType => Data;

        /// <summary>
        /// Creates the result view: by default a base <see cref="BuiltInView"/>.
        /// </summary>
        /// <returns>The view <c>IComponentData.CreateComponent</c> hands back.</returns>
        public virtual IComponent CreateView() => new BuiltInView(this);

        #region IComponentData

        /// <summary>
        /// Remembers MMC's console reference, through which the string table is reached.
        /// </summary>
        /// <param name="pUnknown">MMC's console reference.</param>
        public void Initialize(object pUnknown) => _console = pUnknown;

        /// <summary>
        /// Creates an <see cref="IComponent"/> for one of this snap-in's nodes.
        /// </summary>
        /// <param name="ppComponent">The new view.</param>
        public void CreateComponent(out object ppComponent) => ppComponent = CreateView();

        /// <summary>
        /// Notification from the console -- only the scope tree's rename reaches the snap-in itself.
        /// </summary>
        /// <param name="lpDataObject">The node's data object.</param>
        /// <param name="event">The notification.</param>
        /// <param name="arg">Event-dependent.</param>
        /// <param name="param">Event-dependent.</param>
        public void Notify(object lpDataObject, MMC_NOTIFY_TYPE @event, IntPtr arg, IntPtr param)
        {
            if (@event == MMC_NOTIFY_TYPE.MMCN_RENAME)
            {
                Rename(param);
            }
        }

        /// <summary>
        /// Sets the snap-in's name, marking it changed so MMC saves it.
        /// </summary>
        /// <param name="newName">The new name, as a nul-terminated wide string.</param>
        public void Rename(IntPtr newName)
        {
            string text = Marshal.PtrToStringUni(newName);

            if (text != null && text.Length > 0)
            {
                Name = text;
                _dirty = true;
            }
        }

        /// <summary>
        /// Releases the console reference and the display name string.
        /// </summary>
        public void Destroy()
        {
            _console = null;

            if (_namePointer != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(_namePointer);
                _namePointer = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Hands MMC a data object referring back to this snap-in and the queried cookie.
        /// </summary>
        /// <param name="cookie">The queried node's cookie.</param>
        /// <param name="type">The type of query.</param>
        /// <param name="ppDataObject">The data object.</param>
        public void QueryDataObject(IntPtr cookie, DATA_OBJECT_TYPES type, out IDataObject ppDataObject) =>
            ppDataObject = new BuiltInDataObject(this, cookie);

        /// <summary>
        /// Supplies the name MMC shows for a built-in node.
        /// </summary>
        /// <param name="pScopeDataItem">The scope item to fill.</param>
        public void GetDisplayInfo(ref SCOPEDATAITEM pScopeDataItem)
        {
            if ((pScopeDataItem.mask & MmcConsts.SDI_STR) != 0)
            {
                if (_namePointer == IntPtr.Zero || Marshal.PtrToStringUni(_namePointer) != Name)
                {
                    if (_namePointer != IntPtr.Zero)
                    {
                        Marshal.FreeCoTaskMem(_namePointer);
                    }

                    _namePointer = Marshal.StringToCoTaskMemUni(Name);
                }

                pScopeDataItem.displayname = _namePointer;
            }
        }

        /// <summary>
        /// Recognizes the data objects this snap-in itself hands MMC out of <see cref="QueryDataObject"/>.
        /// </summary>
        /// <param name="lpDataObjectA">The data object of node one.</param>
        /// <param name="lpDataObjectB">The data object of node two.</param>
        /// <returns>Zero when both belong to the same snap-in.</returns>
        public int CompareObjects(object lpDataObjectA, object lpDataObjectB)
        {
            BuiltInDataObject a = lpDataObjectA as BuiltInDataObject;
            BuiltInDataObject b = lpDataObjectB as BuiltInDataObject;

            return a != null && b != null && ReferenceEquals(a.Owner, b.Owner) ? 0 : 1;
        }

        #endregion

        #region IPersistStreamImplementation

        /// <summary>
        /// Gets the CLSID the snap-in is re-created from on load.
        /// </summary>
        /// <param name="pClassID">The CLSID.</param>
        public void GetClassID(out Guid pClassID) => pClassID = Clsid;

        /// <summary>
        /// Gets the snap-in's dirty state.
        /// </summary>
        /// <returns>Zero when unsaved changes exist, one (with the negative meaning S_FALSE) when not.</returns>
        public int IsDirty() => _dirty ? 0 : 1;

        /// <summary>
        /// Reads the version 1 stream and resolves the saved strings against the console's table.
        /// </summary>
        /// <param name="pStm">The stream.</param>
        public void Load(IStream pStm)
        {
            byte[] header = new byte[StreamSize];
            int read = Read(pStm, header);

            if (read < StreamSize || BitConverter.ToInt32(header, 0) != StreamVersion)
            {
                SnapInDiagnostics.Trace($"BuiltInSnapIn.Load({Clsid:B}): unexpected stream ({read} bytes, version {(read >= 4 ? BitConverter.ToInt32(header, 0) : -1)})");

                throw new COMException("Unexpected stream.", unchecked((int)0x8003001E));
            }

            _nameId = BitConverter.ToInt32(header, 12);
            _dataId = BitConverter.ToInt32(header, 16);

            string name = GetString(_nameId);

            if (name != null && name.Length > 0)
            {
                Name = name;
            }

            Data = GetString(_dataId);
            _dirty = false;

            SnapInDiagnostics.Trace($"BuiltInSnapIn.Load({Clsid:B}): name {_nameId} '{Name}', data {_dataId} '{Data}'");
        }

        /// <summary>
        /// Saves the strings into the console's table and their ids into the stream.  An entry is kept when its text is unchanged,
        /// otherwise it is deleted and the text added anew.
        /// </summary>
        /// <param name="pStm">The stream.</param>
        /// <param name="fClearDirty">Whether to clear dirty state.</param>
        public void Save(IStream pStm, bool fClearDirty)
        {
            _nameId = Store(_nameId, Name);
            _dataId = Store(_dataId, Data);

            byte[] buffer = new byte[StreamSize];
            BitConverter.GetBytes(StreamVersion).CopyTo(buffer, 0);
            BitConverter.GetBytes(StreamSize).CopyTo(buffer, 4);
            BitConverter.GetBytes(_nameId).CopyTo(buffer, 12);
            BitConverter.GetBytes(_dataId).CopyTo(buffer, 16);

            pStm.Write(buffer, buffer.Length, IntPtr.Zero);
            SnapInDiagnostics.Trace($"BuiltInSnapIn.Save({Clsid:B}): name {_nameId} '{Name}', data {_dataId} '{Data}'");

            if (fClearDirty)
            {
                _dirty = false;
            }
        }

        /// <summary>
        /// Reports the record's fixed size.
        /// </summary>
        /// <param name="pcbSize">Always the record's fixed size.</param>
        public void GetSizeMax(out long pcbSize) => pcbSize = StreamSize;

        /// <summary>
        /// Reads exactly, because IStream.Read is allowed to return short reads and this record has to be whole.
        /// </summary>
        /// <param name="stream">The stream.</param>
        /// <param name="buffer">The buffer to fill.</param>
        /// <returns>Bytes read -- short of a full buffer only when the stream ran out.</returns>
        private static int Read(IStream stream, byte[] buffer)
        {
            IntPtr counter = Marshal.AllocCoTaskMem(4);

            try
            {
                int total = 0;

                while (total < buffer.Length)
                {
                    byte[] chunk = new byte[buffer.Length - total];
                    stream.Read(chunk, chunk.Length, counter);
                    int got = Marshal.ReadInt32(counter);

                    if (got <= 0)
                    {
                        break;
                    }

                    Array.Copy(chunk, 0, buffer, total, got);
                    total += got;
                }

                return total;
            }
            finally
            {
                Marshal.FreeCoTaskMem(counter);
            }
        }

        /// <summary>
        /// Reads a string back from the console's string table -- null for an index nothing is saved under.
        /// </summary>
        /// <param name="id">The string-table id, or -1.</param>
        /// <returns>The string.</returns>
        private string GetString(int id)
        {
            if (id <= 0 || !(_console is IStringTable table) || table.GetStringLength((uint)id, out uint length) < 0)
            {
                return null;
            }

            IntPtr buffer = Marshal.AllocCoTaskMem((int)(length + 1) * 2);

            try
            {
                return table.GetString((uint)id, length + 1, buffer, IntPtr.Zero) < 0 ? null : Marshal.PtrToStringUni(buffer);
            }
            finally
            {
                Marshal.FreeCoTaskMem(buffer);
            }
        }

        /// <summary>
        /// Replaces an entry's text in the console's string table, or adds that entry -- what <see cref="Save"/> runs for the name and the data string.
        /// </summary>
        /// <param name="id">The entry's current id, or -1.</param>
        /// <param name="text">The text to save, or null/empty to save nothing under the entry.</param>
        /// <returns>The new id, or -1 when nothing is saved.</returns>
        private int Store(int id, string text)
        {
            if (!(_console is IStringTable table))
            {
                return -1;
            }

            if (id > 0 && GetString(id) == text)
            {
                return id;
            }

            if (id > 0)
            {
                table.DeleteString((uint)id);
            }

            return string.IsNullOrEmpty(text) ? -1 : table.AddString(text, out uint newId) < 0 ? -1 : (int)newId;
        }

        #endregion
    }

    /// <summary>
    /// The result pane view of a built-in node: it shows the snap-in's result view type, handles rename and enables the
    /// standard verbs on selection.
    /// </summary>
    internal class BuiltInView : IComponent
    {
        /// <summary>
        /// COM success.
        /// </summary>
        private const int S_OK = 0;

        /// <summary>
        /// COM success, reported instead of an empty view type.
        /// </summary>
        private const int S_FALSE = 1;

        /// <summary>
        /// The console the view's initialize call passed over.
        /// </summary>
        private object _console;

        /// <summary>
        /// Initializes a new instance of the <see cref="BuiltInView"/> class.
        /// </summary>
        /// <param name="owner">The node's snap-in.</param>
        public BuiltInView(BuiltInSnapIn owner) => Owner = owner;

        /// <summary>
        /// Gets the node's snap-in.
        /// </summary>
        public BuiltInSnapIn Owner { get; }

        /// <summary>
        /// Stores the console's reference.
        /// </summary>
        /// <param name="lpConsole">The console.</param>
        public void Initialize(object lpConsole) => _console = lpConsole;

        /// <summary>
        /// Handles a rename, and on selection enables the rename verb and, for snap-ins with property pages, the properties verb.
        /// </summary>
        /// <param name="lpDataObject">The node's data object.</param>
        /// <param name="event">The notification.</param>
        /// <param name="arg">Event-dependent.</param>
        /// <param name="param">Event-dependent.</param>
        public virtual void Notify(object lpDataObject, MMC_NOTIFY_TYPE @event, IntPtr arg, IntPtr param)
        {
            switch (@event)
            {
                case MMC_NOTIFY_TYPE.MMCN_RENAME:
                    Owner.Rename(param);
                    break;

                case MMC_NOTIFY_TYPE.MMCN_SELECT:

                    if (((long)arg >> 16 & 0xFFFF) != 0)
                    {
                        WithVerbs(verbs =>
                        {
                            verbs.SetVerbState(MMC_CONSOLE_VERB.MMC_VERB_RENAME, MMC_BUTTON_STATE.ENABLED, true);
                            verbs.SetVerbState(MMC_CONSOLE_VERB.MMC_VERB_PROPERTIES, MMC_BUTTON_STATE.ENABLED, Owner is IHostProperties);
                        });
                    }

                    break;
            }
        }

        /// <summary>
        /// Queries the console's verb interface for the duration of a call.
        /// </summary>
        /// <param name="use">The verb work.</param>
        private void WithVerbs(Action<IConsoleVerb> use)
        {
            if (!(_console is IConsole console))
            {
                return;
            }

            console.QueryConsoleVerb(out IntPtr unknown);

            if (unknown == IntPtr.Zero)
            {
                return;
            }

            try
            {
                if (Marshal.GetObjectForIUnknown(unknown) is IConsoleVerb verbs)
                {
                    use(verbs);
                }
            }
            finally
            {
                Marshal.Release(unknown);
            }
        }

        /// <summary>
        /// Releases the console only.
        /// </summary>
        /// <param name="cookie">Ignored.</param>
        public virtual void Destroy(IntPtr cookie) => _console = null;

        /// <summary>
        /// The same data object the snap-in's scope tree answers with.
        /// </summary>
        /// <param name="cookie">The queried node's cookie.</param>
        /// <param name="type">The type of query.</param>
        /// <param name="ppDataObject">The data object.</param>
        public void QueryDataObject(IntPtr cookie, DATA_OBJECT_TYPES type, out IDataObject ppDataObject) =>
            ppDataObject = new BuiltInDataObject(Owner, cookie);

        /// <summary>
        /// Reports the result view MMC should build for this node, if any.
        /// </summary>
        /// <param name="cookie">Which node.</param>
        /// <param name="ppViewType">A freshly allocated view type string, or null for none.</param>
        /// <param name="pViewOptions">The options flags.</param>
        /// <returns>Zero, with a view, or one without.</returns>
        public int GetResultViewType(IntPtr cookie, out IntPtr ppViewType, out int pViewOptions)
        {
            string type = Owner.ResultViewType;

            if (type != null && type.Length > 0)
            {
                ppViewType = Marshal.StringToCoTaskMemUni(type);
                pViewOptions = (int)MMC_VIEW_OPTIONS.MMC_VIEW_OPTIONS_NOLISTVIEWS;

                return S_OK;
            }

            ppViewType = IntPtr.Zero;
            pViewOptions = 0;

            return S_FALSE;
        }

        /// <summary>
        /// This view shows no result items of its own.
        /// </summary>
        /// <param name="pResultDataItem">The result item to fill.</param>
        public void GetDisplayInfo(ref RESULTDATAITEM pResultDataItem)
        {
        }

        /// <summary>
        /// Recognizes this view's node's data objects, as the snap-in does.
        /// </summary>
        /// <param name="lpDataObjectA">The data object of node one.</param>
        /// <param name="lpDataObjectB">The data object of node two.</param>
        /// <returns>Zero when both belong to the same snap-in.</returns>
        public int CompareObjects(object lpDataObjectA, object lpDataObjectB) => Owner.CompareObjects(lpDataObjectA, lpDataObjectB);
    }
}
