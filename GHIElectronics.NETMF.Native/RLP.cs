/*
 * Loads ELF images into native memory and resolves their symbols through internal calls, then
 * wraps procedure addresses as Procedure objects that marshal managed values into byte arrays for
 * a native invoke. Procedure.ProcessArgs fills shared per-instance slot buffers. The Invoke and
 * InvokeEx methods then pass those slots, the address and an optional typed array to a matching
 * Invoke_Helper overload. Afterwards they clear the slots. Separately, a static constructor hooks
 * a native event source and forwards each event to subscribers of RLPEvent through one multicast
 * delegate.
 */
using System;
using Microsoft.SPOT;
using GHIElectronics.NETMF.System;
using Microsoft.SPOT.Hardware;
using System.Runtime.CompilerServices;
namespace GHIElectronics.NETMF.Native
{
	
	public static class RLP
	{

		public class Procedure
		{
			/// <summary>
			/// Shared zero-length arrays replace a null general array and fill unused argument
			/// slots, so those slots are passed as empty arrays rather than null.
			/// </summary>
			private static byte[]							emptyGeneralByteArray = new byte[0];			
			private static sbyte[]							emptySByteArray	   = new sbyte[0];
			private static short[]							emptyShortArray	   = new short[0];
			private static ushort[]							emptyUShortArray   = new ushort[0];
			private static int[]							emptyIntArray	   = new int[0];
			private static uint[]							emptyUIntArray	   = new uint[0];
			private static float[]							emptyFloatArray    = new float[0];
			/// <summary>
			/// Number of argument slots, matching the eight byte-array parameters of the
			/// Invoke_Helper overloads.
			/// </summary>
			public const int								MAX_ARGS		   = 8;

			/// <summary>
			/// Native address obtained by GetProcedure and passed with every invoke.
			/// </summary>
			private UInt32									address;

			
			/// <summary>
			///	Invokes the procedure.
			/// </summary>
			/// <returns>The Method return value</returns>
			[MethodImpl(MethodImplOptions.InternalCall)]
			private extern static Int32 Invoke_Helper(UInt32 arg1);

			/// <summary>
			/// These overloads differ only in the element type of generalArray; argCount is the
			/// number of caller arguments and argData holds the byte length of each one.
			/// </summary>
			[MethodImpl(MethodImplOptions.InternalCall)]
			private extern static Int32 Invoke_Helper(byte[] arg1, byte[] arg2,byte[] arg3, byte[] arg4,byte[] arg5, byte[] arg6, byte[] arg7, byte[] arg8, UInt32 address, UInt32[] generalArray, Int32 argCount, UInt32[] argData);
			
			[MethodImpl(MethodImplOptions.InternalCall)]
			private extern static Int32 Invoke_Helper(byte[] arg1, byte[] arg2,byte[] arg3, byte[] arg4,byte[] arg5, byte[] arg6, byte[] arg7, byte[] arg8, UInt32 address, Int32[] generalArray, Int32 argCount, UInt32[] argData);
			
			[MethodImpl(MethodImplOptions.InternalCall)]
			private extern static Int32 Invoke_Helper(byte[] arg1, byte[] arg2,byte[] arg3, byte[] arg4,byte[] arg5, byte[] arg6, byte[] arg7, byte[] arg8, UInt32 address, float[] generalArray, Int32 argCount, UInt32[] argData);
			
			[MethodImpl(MethodImplOptions.InternalCall)]
			private extern static Int32 Invoke_Helper(byte[] arg1, byte[] arg2,byte[] arg3, byte[] arg4,byte[] arg5, byte[] arg6, byte[] arg7, byte[] arg8, UInt32 address, Int16[] generalArray, Int32 argCount, UInt32[] argData);

			[MethodImpl(MethodImplOptions.InternalCall)]
			private extern static Int32 Invoke_Helper(byte[] arg1, byte[] arg2,byte[] arg3, byte[] arg4,byte[] arg5, byte[] arg6, byte[] arg7, byte[] arg8, UInt32 address, UInt16[] generalArray, Int32 argCount, UInt32[] argData);
			
			[MethodImpl(MethodImplOptions.InternalCall)]
			private extern static Int32 Invoke_Helper(byte[] arg1, byte[] arg2,byte[] arg3, byte[] arg4,byte[] arg5, byte[] arg6, byte[] arg7, byte[] arg8, UInt32 address, Char[] generalArray, Int32 argCount, UInt32[] argData);
			
			[MethodImpl(MethodImplOptions.InternalCall)]
			private extern static Int32 Invoke_Helper(byte[] arg1, byte[] arg2,byte[] arg3, byte[] arg4,byte[] arg5, byte[] arg6, byte[] arg7, byte[] arg8, UInt32 address, byte[] generalArray, Int32 argCount, UInt32[] argData);

			[MethodImpl(MethodImplOptions.InternalCall)]
			private extern static Int32 Invoke_Helper(byte[] arg1, byte[] arg2,byte[] arg3, byte[] arg4,byte[] arg5, byte[] arg6, byte[] arg7, byte[] arg8, UInt32 address, sbyte[] generalArray, Int32 argCount, UInt32[] argData);
			
			// Constructor takes the address of the procedure
			public Procedure(UInt32 address)
			{
				this.address = address;
			}

			/// <summary>
			/// Per-instance buffers reused on every call, which is why each invoke method is
			/// Synchronized on the instance.
			/// </summary>
			private	byte[][]	args			= new byte[MAX_ARGS][];
			/// <summary>
			/// Entries past the current argument count keep values from earlier calls.
			/// </summary>
			private UInt32[]	argSize			= new UInt32[MAX_ARGS];

			/// <summary>
			/// Handles the arguments of the first 8 arguments
			/// </summary>
			/// <param name="argList">Original argList</param>
			private void ProcessArgs(params object[] argList)
			{
				Type thisType;
				int i;

				// Each supported argument becomes its own byte array in the slot with the same
				// index.
				for(i = 0; i < argList.Length; ++i)
				{
					// A null element makes GetType throw here, before any native call.
					thisType = argList[i].GetType();
					
					if (thisType == typeof(byte[]))
					{
						// The caller's array is stored as is, without a copy.
						args[i] = (byte[])argList[i];
					}
					else if (thisType == typeof(string))
					{

                                                String str = (string)argList[i];
						// One byte per character plus one extra, e.g. "abc" gets a 4-byte array.
						args[i] = new byte[str.Length + 1];
						Util.InsertValueIntoArray(str, args[i], 0, true);
					}
					else if (thisType == typeof(byte))
					{
						args[i] = new byte[1] { (byte)argList[i] };
					}
					else if (thisType == typeof(sbyte))
					{
						// Reinterpreted as unsigned, e.g. -1 becomes 0xFF.
						args[i] = new byte[1] { (byte)((sbyte)argList[i]) };
					}
					else if (thisType == typeof(char))
					{
						args[i] = new byte[1] { (byte)((char)argList[i]) };
					}
					else if (thisType == typeof(short))
					{
						args[i] = new byte[sizeof(Int16)];
						// The cast to uint sign-extends, e.g. -2 becomes 0xFFFFFFFE, and only
						// sizeof(Int16) = 2 bytes of it are written.
						Utility.InsertValueIntoArray(args[i], 0, sizeof(Int16), (uint)(Int16)argList[i]);
					}
					else if (thisType == typeof(ushort))
					{
						args[i] = new byte[sizeof(UInt16)];
						Utility.InsertValueIntoArray(args[i], 0, sizeof(UInt16), (uint)(UInt16)argList[i]);
					}
					else if (thisType == typeof(int))
					{
						args[i] = new byte[sizeof(Int32)];
						Utility.InsertValueIntoArray(args[i], 0, sizeof(Int32), (uint)(Int32)argList[i]);
					}
					else if (thisType == typeof(uint))
					{
						args[i] = new byte[sizeof(UInt32)];
						Utility.InsertValueIntoArray(args[i], 0, sizeof(UInt32), (uint)(argList[i]));
					}
					else if (thisType == typeof(bool))
					{
						// Booleans travel as a single byte, 1 for true and 0 for false.
						args[i] = new byte[1] { (byte)((bool)argList[i] ? 1 : 0) };

					}
					else if (thisType == typeof(float))
					{
						args[i] = new byte[sizeof(float)];
						// Float goes into a 4-byte buffer filled by the Util helper.
						Util.InsertValueIntoArray((float)argList[i], args[i], 0);
					}
					else
					{
						// Other types, such as long or double, abort the whole call, and this
						// slot's size is left unchanged.
						throw new Exception("Argument (" + i + ") is not supported");
					}
					
					// Recorded so the native side receives each argument's length alongside the
					// eight arrays.
					argSize[i] = (uint)args[i].Length;
					
				}

				// Fill the rest of the arguments
				for(;i < MAX_ARGS; ++i)
					args[i] = emptyGeneralByteArray;
			}

			/// <summary>
			/// Each InvokeEx substitutes an empty array for a null general array, marshals the
			/// arguments, and calls the native helper. It then clears the used slots, so the
			/// instance holds no caller buffers between calls.
			/// </summary>
			[MethodImpl(MethodImplOptions.Synchronized)]
			public Int32 InvokeEx(UInt32[] generalArray, params object[] argList)
			{
				if(generalArray == null)
					generalArray = emptyUIntArray;
				Int32 result = 0;
				try
				{
					ProcessArgs(argList);
					// argList.Length is passed as the argument count, so the native side can tell
					// used slots from the empty ones.
					result = Invoke_Helper(args[0], args[1], args[2], args[3], args[4], args[5], args[6], args[7], address, generalArray, argList.Length, argSize);
				}
				finally
				{
					// Runs even when ProcessArgs throws; only the first argList.Length slots need
					// resetting because the rest were set to the empty array already.
					for(int i = 0; i < argList.Length; ++i)
						args[i] = emptyGeneralByteArray;
				}
				return result;
			}
			
			/// <summary>
			/// No marshalling at all: this uses the helper overload that takes only the address.
			/// </summary>
			[MethodImpl(MethodImplOptions.Synchronized)]
			public Int32 Invoke()
			{
				return Invoke_Helper(address);
			}

			/// <summary>
			/// Same path as InvokeEx, with an empty byte array as the general array, which selects
			/// the byte[] helper overload.
			/// </summary>
			[MethodImpl(MethodImplOptions.Synchronized)]
			public Int32 Invoke(params object[] argList)
			{
				Int32 result = 0;
				try
				{
					ProcessArgs(argList);
					result = Invoke_Helper(args[0], args[1], args[2], args[3], args[4], args[5], args[6], args[7], address, emptyGeneralByteArray, argList.Length, argSize);
				}
				finally
				{
					for(int i = 0; i < argList.Length; ++i)
						args[i] = emptyGeneralByteArray;
				}
				return result;
			}

			/// <summary>
			/// Int32 variant of the same pattern; null becomes emptyIntArray.
			/// </summary>
			[MethodImpl(MethodImplOptions.Synchronized)]
			public Int32 InvokeEx(Int32[] generalArray, params object[] argList)
			{
				if(generalArray == null)
					generalArray = emptyIntArray;
				Int32 result = 0;
				try
				{
					ProcessArgs(argList);
					result = Invoke_Helper(args[0], args[1], args[2], args[3], args[4], args[5], args[6], args[7], address, generalArray, argList.Length, argSize);
				}
				finally
				{
					for(int i = 0; i < argList.Length; ++i)
						args[i] = emptyGeneralByteArray;
				}
				return result;
			}

			/// <summary>
			/// Byte variant; null becomes the shared empty byte array also used for unused slots.
			/// </summary>
			[MethodImpl(MethodImplOptions.Synchronized)]
			public Int32 InvokeEx(byte[] generalArray, params object[] argList)
			{
				if(generalArray == null)
					generalArray = emptyGeneralByteArray;

				Int32 result = 0;
				try
				{
					ProcessArgs(argList);
					result = Invoke_Helper(args[0], args[1], args[2], args[3], args[4], args[5], args[6], args[7], address, generalArray, argList.Length, argSize);
				}
				finally
				{
					for(int i = 0; i < argList.Length; ++i)
						args[i] = emptyGeneralByteArray;
				}
				return result;
			}
			
			/// <summary>
			/// Signed-byte variant; null becomes emptySByteArray.
			/// </summary>
			[MethodImpl(MethodImplOptions.Synchronized)]
			public Int32 InvokeEx(sbyte[] generalArray, params object[] argList)
			{
				if(generalArray == null)
					generalArray = emptySByteArray;
				Int32 result = 0;
				try
				{
					ProcessArgs(argList);
					result = Invoke_Helper(args[0], args[1], args[2], args[3], args[4], args[5], args[6], args[7], address, generalArray, argList.Length, argSize);
				}
				finally
				{
					for(int i = 0; i < argList.Length; ++i)
						args[i] = emptyGeneralByteArray;
				}
				return result;
			}

			/// <summary>
			/// Int16 variant; null becomes emptyShortArray.
			/// </summary>
			[MethodImpl(MethodImplOptions.Synchronized)]
			public Int32 InvokeEx(Int16[] generalArray, params object[] argList)
			{
				if(generalArray == null)
					generalArray = emptyShortArray;

				Int32 result = 0;
				try
				{
					ProcessArgs(argList);
					result = Invoke_Helper(args[0], args[1], args[2], args[3], args[4], args[5], args[6], args[7], address, generalArray, argList.Length, argSize);
				}
				finally
				{
					for(int i = 0; i < argList.Length; ++i)
						args[i] = emptyGeneralByteArray;
				}
				return result;
			}

			/// <summary>
			/// UInt16 variant; null becomes emptyUShortArray.
			/// </summary>
			[MethodImpl(MethodImplOptions.Synchronized)]
			public Int32 InvokeEx(UInt16[] generalArray, params object[] argList)
			{
				if(generalArray == null)
					generalArray = emptyUShortArray;
				Int32 result = 0;
				try
				{
					ProcessArgs(argList);
					result = Invoke_Helper(args[0], args[1], args[2], args[3], args[4], args[5], args[6], args[7], address, generalArray, argList.Length, argSize);
				}
				finally
				{
					for(int i = 0; i < argList.Length; ++i)
						args[i] = emptyGeneralByteArray;
				}
				return result;
			}

			
			/// <summary>
			/// Float variant; null becomes emptyFloatArray.
			/// </summary>
			[MethodImpl(MethodImplOptions.Synchronized)]
			public Int32 InvokeEx(float[] generalArray, params object[] argList)
			{
				if(generalArray == null)
					generalArray = emptyFloatArray;
				Int32 result = 0;
				try
				{
					ProcessArgs(argList);
					result = Invoke_Helper(args[0], args[1], args[2], args[3], args[4], args[5], args[6], args[7], address, generalArray, argList.Length, argSize);
				}
				finally
				{
					for(int i = 0; i < argList.Length; ++i)
						args[i] = emptyGeneralByteArray;
				}
				return result;
			}
		}
		/// <summary>
		/// Starts as the no-op _DummyEvent, so removing every subscriber still leaves a non-null
		/// delegate for the dispatcher to call.
		/// </summary>
		private static RLPEventHandler					s_EventHandler;

		/// <summary>
		/// Runs before first use of RLP, wiring the native event source with identifier 5u to the
		/// dispatcher below.
		/// </summary>
		static RLP()
		{
			s_EventHandler	= _DummyEvent;
			// Setup the internal event driver
			InternalEvent.RegisterEvent(5u, new NativeEventHandler(nativeEventDispatcher_OnInterrupt));

		}
		
		private static void _DummyEvent(UInt32 data, DateTime TimeStamp)
		{
		
		}

		/// <summary>
		/// The first data word is dropped; subscribers see only data2 and the timestamp.
		/// </summary>
		private static void nativeEventDispatcher_OnInterrupt(UInt32 data1, UInt32 data2, DateTime TimeStamp)
        {
            s_EventHandler(data2, TimeStamp);
        }

		/// <summary>
		/// Static Synchronized accessors serialize add and remove, each of which replaces
		/// s_EventHandler with a newly combined delegate.
		/// </summary>
		public static event RLPEventHandler						RLPEvent
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				s_EventHandler	+= value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				s_EventHandler	-= value;
			}
		}

		/// <summary>
		/// Convenience overload that discards the three output values of the native loader.
		/// </summary>
		public static void LoadELF(byte[] elf)
		{
			UInt32 lastloadedimageaddress, lastloadedimagesize, loadedregionscount;
				LoadELF(elf, out lastloadedimageaddress, out lastloadedimagesize, out loadedregionscount);
		}
		
		/// <summary>
		/// Both bounds are looked up as NOTYPE symbols and the span between them is zeroed, e.g.
		/// start 0x1000 and end 0x1400 zero 0x400 bytes from 0x1000.
		/// </summary>
		public static void InitializeBSSRegion(byte[] elf, String start_address_name, String end_address_name)
		{
			UInt32 start = FindSymbol(elf, start_address_name, SymbolType.NOTYPE);
			UInt32 end = FindSymbol(elf, end_address_name, SymbolType.NOTYPE);
			InitializeZeroRegion(start, end - start);
		}

		public static void InitializeBSSRegion(byte[] elf)
		{
			// Uses the symbol names __bss_start__ and __bss_end__ as the region bounds.
			InitializeBSSRegion(elf, "__bss_start__", "__bss_end__");
		}

		public static Procedure GetProcedure(byte[] elf, String procedureName)
		{
			// The address is wrapped without any check, so whatever the helper returns becomes the
			// call target.
			UInt32 adr = GetProcedureAddress_Helper(elf, procedureName);

			return new Procedure(adr);
		}

		[MethodImpl(MethodImplOptions.InternalCall)]
		public extern static void Unlock(String userID, byte[] key);

		[MethodImpl(MethodImplOptions.InternalCall)]
		public extern static void Enable();

		[MethodImpl(MethodImplOptions.InternalCall)]
		public extern static void LoadELF(byte[] elf, out UInt32 lastloadedImageAddress, out UInt32 lastloadedImageSize, out UInt32 loadedregionscount);
		
		[MethodImpl(MethodImplOptions.InternalCall)]
		public extern static void InitializeZeroRegion(UInt32 startAddress, UInt32 regionSize);

		[MethodImpl(MethodImplOptions.InternalCall)]
		private extern static UInt32 GetProcedureAddress_Helper(byte[] elf, String procedureName);
		
		[MethodImpl(MethodImplOptions.InternalCall)]
		public extern static UInt32 FindSymbol(byte[] elf, String symbolName, SymbolType type);

		/// <summary>
		/// Values number from 0 in declaration order and are passed to FindSymbol;
		/// InitializeBSSRegion uses NOTYPE.
		/// </summary>
		public enum SymbolType : int
		{
			NOTYPE,		// Notype
			OBJECT,		// Data object 
			FUNC,		// Function entry
			SECTION		// Symbol is associated with a section
		}
	}
}
