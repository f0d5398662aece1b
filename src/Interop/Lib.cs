using FFmpeg.AutoGen;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;

// 2015-03-02 http://stackoverflow.com/questions/23121405/ffmpeg-c-sharp-integration-with-managed-wrapper-avcodec-cs

namespace ALBELOR.AV.Interop
{
	[SuppressUnmanagedCodeSecurity]
	public unsafe partial class Lib
	{
		public static string FunctionPrefix
		{
			get
			{
				return "av_";
			}
		}

		/// <summary>dll versions seen (last tested ffmpeg version):</summary>
		/// <remarks>
		/// 2014-10-17 avformat-55, avcodec-55, avdevice-55, avutil-52, avfilter-4, swresample-0, swscale-2
		/// 2014-12-06 avformat-56, avcodec-56, avdevice-56, avutil-53, avfilter-5, swresample-1, swscale-3
		/// 2015-02-27 avformat-56, avcodec-56, avdevice-56, avutil-54, avfilter-5, swresample-1, swscale-3
		/// 2016-11-04 avformat-57, avcodec-57, avdevice-57, avutil-55, avfilter-6, swresample-2, swscale-4
		/// 2017-04-19 avformat-57, avcodec-57, avdevice-57, avutil-55, avfilter-6, swresample-2, swscale-4
		/// 2018-01-25 avformat-58, avcodec-58, avdevice-58, avutil-56, avfilter-7, swresample-3, swscale-5
		/// 2019-03-30 avformat-58, avcodec-58, avdevice-58, avutil-56, avfilter-7, swresample-3, swscale-5
		/// 2020-04-30 avformat-58, avcodec-58, avdevice-58, avutil-56, avfilter-7, swresample-3, swscale-5
		/// 2021-02-09 avformat-58, avcodec-58, avdevice-58, avutil-56, avfilter-7, swresample-3, swscale-5
		/// 2022-09-05 avformat-60, avcodec-60, avdevice-60, avutil-58, avfilter-9, swresample-4, swscale-7
		/// 2023-09-28 avformat-60, avcodec-60, avdevice-60, avutil-58, avfilter-9, swresample-4, swscale-7
		/// 2024-06-12 avformat-61, avcodec-61, avdevice-61, avutil-59, avfilter-10, swresample-5, swscale-8
		/// </remarks>
		private const string VersionCodec = "61";
		private const string VersionDevice = "61";
		private const string VersionFilter = "10";
		private const string VersionFormat = "61";
		private const string VersionResample = "5";
		private const string VersionScale = "8";
		private const string VersionUtil = "59";
		private const string LibPrefix = ""; // there is generic lib or customized name for win hence no prefix
		private const string LibSuffix = "-"; // "-lgpl-shared-" or "-LGPL-build_"  "-lgplv3-shared-" // "-lgpl/bin-" //  x64 "-lgpl-v3/bin-x64-"
		private const string LibExtension = ".dll"; // ".so"/"/libx.so" or ".a";  ".dylib"/"/libx.dylib" or ".a"; ".dll"/"/x.dll" or ".lib"
		/// <summary>
		/// Each name is base name, "-", major version and ".dll", e.g. "avutil" with "59" gives
		/// "avutil-59.dll"; the version constants above must match the shipped binaries.
		/// </summary>
		public const string AVUTIL_DLL_NAME = LibPrefix + "avutil" + LibSuffix + VersionUtil + LibExtension;
		public const string AVCODEC_DLL_NAME = LibPrefix + "avcodec" + LibSuffix + VersionCodec + LibExtension;
		public const string AVFORMAT_DLL_NAME = LibPrefix + "avformat" + LibSuffix + VersionFormat + LibExtension;
		public const string AVDEVICE_DLL_NAME = LibPrefix + "avdevice" + LibSuffix + VersionDevice + LibExtension;
		public const string AVFILTER_DLL_NAME = LibPrefix + "avfilter" + LibSuffix + VersionFilter + LibExtension;
		public const string SWSCALE_DLL_NAME = LibPrefix + "swscale" + LibSuffix + VersionScale + LibExtension;

		// https://msdn.microsoft.com/en-us/library/7k6y0yw3.aspx
		// __cdecl: The caller pops the arguments from the stack when the call is complete, thus supporting variable argument lists (varargs).This is the default calling convention for C and C++ programs.
		// __stdcall : The callee cleans the stack, except when compiling for Common Language Runtime(CLR), when __clrcall is the default calling convention.Certain of the Microsoft C runtime library routines use this convention. The Win32 API uses this convention.
		public const CallingConvention CallbackCallingConvention = CallingConvention.Cdecl;
		/// <summary>
		/// Cdecl lets the caller clean the stack, which the native side expects for these exports
		/// and for callbacks.
		/// </summary>
		public const CallingConvention AVCallingConvention = CallingConvention.Cdecl;
		public const int StructLayoutPackValue = 0;
		public const int AV_NUM_DATA_POINTERS = 8;
		public const int SWR_CH_MAX = 16;

		public enum AVLog
		{
			AV_LOG_QUIET = -8,
			AV_LOG_PANIC = 0,
			AV_LOG_FATAL = 8,
			AV_LOG_ERROR = 16,
			AV_LOG_WARNING = 24,
			AV_LOG_INFO = 32,
			AV_LOG_VERBOSE = 40,    // v54
            AV_LOG_DEBUG = 48,
		}

		public enum AVLockOp
		{
			AV_LOCK_CREATE = 0,  /**< Create a mutex.   */
			AV_LOCK_OBTAIN,     /**< Lock the mutex.    */
			AV_LOCK_RELEASE,    /**< Unlock the mutex.  */
			AV_LOCK_DESTROY,    /**< Free mutex resources. */
		}
		[Flags]
		public enum AVLogFlags
		{
			AV_LOG_SKIP_REPEATED = 1,
			AV_LOG_PRINT_LEVEL = 2, // default 1
		}

		private static Lib _Instance;

		private static int _LockCount = 0;
		private static Dictionary<IntPtr, object> Locks = new Dictionary<IntPtr, object>();

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void LogCallback(string text);
		/// <summary>
		/// Kept in a static field so the delegate handed to native code is never collected while
		/// the library may still call it.
		/// </summary>
		private static LogCallback WriteLogCallback;
		public static string LogDebugBreakText;

		[DllImport(AVCODEC_DLL_NAME, CallingConvention = AVCallingConvention, EntryPoint = "av_register_log_callback_albelor")]
		static extern void av_register_log_callback_albelor(int level, LogCallback cb);

        [DllImport(AVUTIL_DLL_NAME, CallingConvention = AVCallingConvention)]
        public static extern AVLog av_log_get_level();

        [DllImport(AVUTIL_DLL_NAME, CallingConvention = AVCallingConvention)]
        public static extern void av_log_set_level(AVLog level);

		[DllImport(AVUTIL_DLL_NAME, CallingConvention = AVCallingConvention)]
        public static extern AVLog av_log_get_flags();

        [DllImport(AVUTIL_DLL_NAME, CallingConvention = AVCallingConvention)]
		public static extern void av_log_set_flags(int flags);

		[DllImport(AVUTIL_DLL_NAME, CallingConvention = AVCallingConvention)]
        public static extern int av_strerror(int errnum, StringBuilder errbuf, UIntPtr errbuf_size);   // We got System.AccessViolationException when trying to fill a ulin

		public static bool Initialized
		{
			get
			{
				return (_Instance != null);
			}
		}

        ~Lib()
        {
            Quit();
        }

        /// <summary>
        /// Native text uses bare "\n", so it is widened to "\r\n" before it goes to the trace log.
        /// </summary>
        private static void WriteLog(string text)
        {
            string texts = text.Replace("\n", "\r\n");
            Trace.Write(texts);

            // When the text contains LogDebugBreakText, an attached debugger stops at the line
            // that produced it; null turns this off.
            if (LogDebugBreakText != null && texts.Contains(LogDebugBreakText))
                Debugger.Break();
        }

        /// <summary>
        /// Registers the callback once and passes the level as a plain int; calling again only
        /// changes the level.
        /// </summary>
        public static void SetLogLevel(AVLog level)
        {
            Trace.WriteLine($"set av log level {level}");
            if (WriteLogCallback == null)
            {
                WriteLogCallback = WriteLog;
            }
            av_register_log_callback_albelor((int)level, WriteLogCallback);
        }

        /// <summary>
        /// The log level is set before loading, so output from the first native calls already
        /// follows it.
        /// </summary>
        public static void Init(params string[] args)
        {
            SetLogLevel(ParseLogLevel(args));
            InitInternal();
        }

        /// <summary>
        /// Double-checked: the outer test skips the lock on the common path, and the inner test
        /// stops two threads from both loading.
        /// </summary>
        public static void InitInternal()
        {
            if (_Instance != null)
                return;

            lock (typeof(Lib))
            {
                if (_Instance != null)
                    return;

                ffmpeg.RootPath = string.Empty;
                DynamicallyLoadedBindings.Initialize();
                // Layouts are checked before the instance is published, so a mismatch throws and
                // leaves Initialized false.
                CheckPointerOffsets();
                _Instance = new Lib();
            }
        }

        /// <summary>
        /// Compares the marshalled offset of a field with its real address inside a native context;
        /// for example, a field at marshal offset 24 whose pointer is base+24 passes, and any
        /// difference throws.
        /// </summary>
        static void CheckOffsetOfPointer(FFmpeg.AutoGen.AVCodecContext* context, void* fieldPtr, string fieldName)
		{
			Type type = typeof(FFmpeg.AutoGen.AVCodecContext);
			int marshalOffset = Marshal.OffsetOf(type, fieldName).ToInt32();
			int ptrOffset = (int)(new IntPtr(fieldPtr).ToInt64() - new IntPtr(context).ToInt64());
			string info = type.Name + "." + fieldName + " marshalOffset:" + marshalOffset + " ptrOffset:" + ptrOffset;
			Trace.WriteLine(info);
			if (marshalOffset != ptrOffset)
				throw new Exception("pointer interop mismatch " + info);
        }

        /// <summary>
        /// Only clears the instance and does not unload the native libraries; a later InitInternal
        /// sets it again.
        /// </summary>
        public static void Quit()
        {
            if (_Instance == null)
                return;

            lock (typeof(Lib))
            {
                _Instance = null;
            }
        }

        /// <summary>
        /// Handles are counters starting at 1, never zero, and map to plain objects locked with
        /// Monitor. Any exception, such as an unknown handle, is logged and returns -1 instead of
        /// crossing into native code.
        /// </summary>
        private static unsafe int ManageLock(ref IntPtr mutex_ptr, AVLockOp op)
        {
            try
            {
                switch (op)
                {
                    case AVLockOp.AV_LOCK_CREATE:
						{
							IntPtr ptr;
                            var lockObj = new object();
                            lock (Locks)
                            {
                                // The counter is incremented inside the dictionary lock so two
                                // creates never get the same handle.
                                ptr = new IntPtr(++_LockCount);
                                Locks.Add(ptr, lockObj);
                            }

                            mutex_ptr = ptr;
						}
                        break;

                    case AVLockOp.AV_LOCK_DESTROY:
                        lock (Locks)
                        {
                            Locks.Remove(mutex_ptr);
                        }
                        break;

                    case AVLockOp.AV_LOCK_OBTAIN:
                        object lockObjToLock;
                        lock (Locks)
                        {
                            lockObjToLock = Locks[mutex_ptr];
                        }

                        // Monitor.Enter runs outside the dictionary lock so a thread waiting on
                        // one mutex does not block the other ones.
                        Monitor.Enter(lockObjToLock);
						break;

                    case AVLockOp.AV_LOCK_RELEASE:
                        object lockObjReleased;
                        lock (Locks)
                        {
                            lockObjReleased = Locks[mutex_ptr];
                        }

                        // Monitor.Exit throws when the calling thread does not own the mutex, and
                        // the catch turns that into -1.
                        Monitor.Exit(lockObjReleased);
						break;
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("fatal error in lock manager: " + e.ToString());
                return -1;
            }

			return 0;
        }

        /// <summary>
        /// Only the first "avlog=" argument counts, matched without regard to case: "avlog=debug"
        /// gives AV_LOG_DEBUG. An unknown name is logged and stops the scan, and AV_LOG_ERROR is
        /// returned when nothing matches or args is null.
        /// </summary>
        public static AVLog ParseLogLevel(string[] args)
        {
            if (args != null) foreach (string a in args)
                {
                    if (a.StartsWith("avlog=", true, null))
                    {
                        string name = "AV_LOG_" + a.Substring("avlog=".Length).ToUpper();
                        if (Enum.TryParse(name, out AVLog lvl))
                        {
                            return lvl;
                        }
                        else
                        {
							Trace.WriteLine("unknown loglevel " + name);
							break;
                        }
					}
                }
            return AVLog.AV_LOG_ERROR;
        }
    }

	/// <summary>
	/// Switch to enable visibility of auto generated variables and classes
	/// </summary>
	public class GenerateImportAttribute : Attribute
	{
		public GenerateImportAttribute()
		{
		}
	}
}
