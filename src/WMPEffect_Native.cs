/*
 * Drives an effect's COM object through raw vtable calls and sets up a WMPEffect from a class ID
 * string. InternalSelectEffect parses the ID and creates the object in-process as IWMPEffects. It
 * moves to IWMPEffects2 when the object supports it, reads the capabilities to decide whether it
 * runs windowless, calls Create for IWMPEffects2 objects and copies the preset titles. Only when
 * every step succeeds does it store the interface pointer, the presets and two zeroed unmanaged
 * blocks; on failure it releases its one reference and returns false.
 */
using System;
using System.Runtime.InteropServices;

namespace WMPEffects.Interop
{
    /// <summary>
    /// The audio data handed to an effect as it renders (TimedLevel in the WMP SDK's effects.h)
    /// </summary>
    internal unsafe struct tagTimedLevel
    {
        /// <summary>
        /// Each buffer is 2 × 1024 bytes, the native two-row array laid out flat, so the struct
        /// keeps the native size and field offsets.
        /// </summary>
        public fixed byte frequency[2 * 1024];
        public fixed byte waveform[2 * 1024];
        public int state;
        public long timeStamp;
    }

    /// <summary>
    /// Fields follow the Win32 RECT order, which the native side depends on.
    /// </summary>
    internal struct tagRECT
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }

    /// <summary>
    /// The COM interface IWMPEffects2, whose first slots are IWMPEffects', called through its vtable
    /// </summary>
    internal unsafe struct IWMPEffects2
    {
        internal static readonly Guid IID_IWMPEffects = new Guid("D3984C13-C3CB-48e2-8BE5-5168340B4F35");
        internal static readonly Guid IID_IWMPEffects2 = new Guid("695386EC-AA3C-4618-A5E1-DD9A8B987632");
        internal const uint EFFECT_WINDOWEDONLY = 0x8;

        /// <summary>
        /// A COM object's first field is its vtable pointer, so this struct is only used through
        /// pointers that COM returns, never built in managed code.
        /// </summary>
        private void** _vtable;

        /// <summary>
        /// Slot numbers follow declaration order: IUnknown takes 0 to 2, then IWMPEffects' methods,
        /// then IWMPEffects2's.
        /// </summary>
        public int QueryInterface(Guid* riid, void** ppvObject)
        {
            fixed (IWMPEffects2* pThis = &this)
                return ((delegate* unmanaged[Stdcall]<IWMPEffects2*, Guid*, void**, int>)_vtable[0])(pThis, riid, ppvObject);
        }

        public uint Release()
        {
            fixed (IWMPEffects2* pThis = &this)
                return ((delegate* unmanaged[Stdcall]<IWMPEffects2*, uint>)_vtable[2])(pThis);
        }

        public int GetCapabilities(uint* pdwCapabilities)
        {
            fixed (IWMPEffects2* pThis = &this)
                return ((delegate* unmanaged[Stdcall]<IWMPEffects2*, uint*, int>)_vtable[5])(pThis, pdwCapabilities);
        }

        public int GetPresetTitle(int nPreset, IntPtr* bstrPresetTitle)
        {
            fixed (IWMPEffects2* pThis = &this)
                return ((delegate* unmanaged[Stdcall]<IWMPEffects2*, int, IntPtr*, int>)_vtable[7])(pThis, nPreset, bstrPresetTitle);
        }

        public int GetPresetCount(int* pnPresetCount)
        {
            fixed (IWMPEffects2* pThis = &this)
                return ((delegate* unmanaged[Stdcall]<IWMPEffects2*, int*, int>)_vtable[8])(pThis, pnPresetCount);
        }

        /// <summary>
        /// Slot 15 lies past IWMPEffects' methods, so it may only be called on a pointer obtained
        /// for IID_IWMPEffects2; InternalSelectEffect checks _isIWMPEffect2 first.
        /// </summary>
        public int Create(nint hwndParent)
        {
            fixed (IWMPEffects2* pThis = &this)
                return ((delegate* unmanaged[Stdcall]<IWMPEffects2*, nint, int>)_vtable[15])(pThis, hwndParent);
        }
    }

    public partial class WMPEffect
    {
        private const uint CLSCTX_INPROC_SERVER = 0x1;

        [DllImport("ole32.dll")]
        private static extern unsafe int CoCreateInstance(Guid* rclsid, void* pUnkOuter, uint dwClsContext, Guid* riid, void** ppv);

        /// <summary>
        /// Creates the COM effect and reads its presets and capabilities; false on any failure
        /// </summary>
        internal unsafe bool InternalSelectEffect(string effectClsId, nint sysHandle)
        {
            // The IIDs are copied into locals because their addresses must be passed and a static
            // readonly field can't be addressed directly.
            Guid clsId, iid = IWMPEffects2.IID_IWMPEffects, iid2 = IWMPEffects2.IID_IWMPEffects2;
            IWMPEffects2* effect, effect2;
            uint capabilities;
            int count;
            // TryParse fails on a null or malformed string, so CoCreateInstance is never reached
            // for it; a negative HRESULT means creation failed.
            if (!Guid.TryParse(effectClsId, out clsId) || CoCreateInstance(&clsId, null, CLSCTX_INPROC_SERVER, &iid, (void**)&effect) < 0)
                return false;

            // QueryInterface adds a reference, so the IWMPEffects one is released and exactly one
            // reference is held from here on.
            if (effect->QueryInterface(&iid2, (void**)&effect2) >= 0)
            {
                effect->Release();
                effect = effect2;
                _isIWMPEffect2 = true;
            }

            if (effect->GetCapabilities(&capabilities) < 0)
                goto Failed;
            // Example: an IWMPEffects-only object is windowless whatever its capabilities. An
            // IWMPEffects2 object reporting 0x9 has 0x9 & 0x8 = 0x8, so it is windowed.
            _isWindowLess = !_isIWMPEffect2 || (capabilities & IWMPEffects2.EFFECT_WINDOWEDONLY) == 0;
            // A windowless effect gets a NULL parent; one that can't work that way fails Create.
            if (_isIWMPEffect2 && effect->Create(_isWindowLess ? 0 : sysHandle) < 0)
                goto Failed;

            if (effect->GetPresetCount(&count) < 0)
                goto Failed;
            // A count of zero gives an empty preset array and skips the loop.
            var presets = new Preset[count];
            for (int i = 0; i < count; i++)
            {
                IntPtr title;
                if (effect->GetPresetTitle(i, &title) < 0)
                    goto Failed;
                // The caller owns the returned BSTR, so it is copied into a managed string and
                // then freed.
                presets[i] = new Preset(Marshal.PtrToStringBSTR(title), i);
                Marshal.FreeBSTR(title);
            }

            _presets = presets;
            _pWMPEffects = effect;
            // AllocHGlobal doesn't zero memory, hence the default assignments that follow.
            _pTimedLevel = (tagTimedLevel*)Marshal.AllocHGlobal(sizeof(tagTimedLevel));
            *_pTimedLevel = default;
            _pRectangle = (tagRECT*)Marshal.AllocHGlobal(sizeof(tagRECT));
            *_pRectangle = default;
            return true;

        // Only the COM reference is released here; _isIWMPEffect2 and _isWindowLess may already
        // have been set, while the presets and pointers stay unassigned.
        Failed:
            effect->Release();
            return false;
        }
    }
}
