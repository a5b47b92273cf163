using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Diagnostics;
using System.Text;

namespace MeldaRel.Networking.Internals
{
	/// <summary>
	/// COM Compatible version of the .NET Framework's binary formatter.
	/// </summary>
	public class ComAwareBinaryFormatter {

		/// <summary>
		/// IPersistStream is not defined to be auto-marshaled in .NET, unfortunately.
		/// We must define it.
		/// ref: http://msdn.microsoft.com/library/default.asp?url=/library/en-us/cpguide/html/cpcondefininginterfacedefinition.asp
		/// </summary>
		[Guid("00000109-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), ComImport]
		private interface UCOMIPersistStream
		{
			/// <summary>
			/// Methods must stay in vtable order. GetClassID comes first because IPersistStream
			/// inherits it from IPersist.
			/// </summary>
			void GetClassID(out Guid classID);
			[PreserveSig]
			int IsDirty();
			void Load(UCOMIStream stm);
			void Save(UCOMIStream stm, [MarshalAs(UnmanagedType.Bool)] bool clearDirty);
			void GetSizeMax(out long cbSize);
		}
		
		
		/// <summary>
		/// Our implementation of IStream that is backed on an array of bytes.
		/// </summary>
		private class UCOMIStreamOnByteArray : Stream, UCOMIStream, ICloneable {
			
			/// <summary>
			/// Needed to properly handle the "Seek" function
			/// </summary>
			private enum STREAM_SEEK : int {
				/// <summary>
				/// These values must equal the COM STREAM_SEEK constants, because dwOrigin is cast
				/// straight to this enum.
				/// </summary>
				STREAM_SEEK_SET = 0,
				STREAM_SEEK_CUR,
				STREAM_SEEK_END,
			}

			/// <summary>
			/// We forward most of the work to this type...
			/// </summary>
			private MemoryStream ms;

			/// <summary>
			/// Constructs a new instance of this type.
			/// </summary>
			public UCOMIStreamOnByteArray() {
				ms = new MemoryStream();
			}
			/// <summary>
			/// Constructs a new instance of this type.
			/// </summary>
			/// <param name="b"></param>
			/// <param name="ofs"></param>
			/// <param name="len"></param>
			/// <param name="writable"></param>
			public UCOMIStreamOnByteArray(byte[] b, int ofs, int len , bool writable) {
				// The stream covers only b[ofs..ofs+len]. With writable false, Load cannot change
				// the caller's array, and ToArray copies only that window.
				ms = new MemoryStream(b, ofs, len, writable, false);
			}
				
			/// <summary>
			/// Helper function for when a byte array is needed.
			/// </summary>
			/// <returns></returns>
			public byte[] ToByteArray() {
				return ms.ToArray();
			}

			#region "IStream" implementation

			void UCOMIStream.Commit(int grfCommitFlags) {
				// A managed exception here reaches a COM caller as a failing HRESULT.
				throw new NotSupportedException();
			}
			void UCOMIStream.Clone(out UCOMIStream ppstm) {
				ppstm = Clone() as UCOMIStream;
			}
			void UCOMIStream.LockRegion(long libOffset, long cb, int dwLockType) {
				throw new NotSupportedException();
			}
			void UCOMIStream.Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition) {
				switch ((STREAM_SEEK) dwOrigin)
				{
					case STREAM_SEEK.STREAM_SEEK_SET :
						ms.Seek(dlibMove, SeekOrigin.Begin);
						break;
					case STREAM_SEEK.STREAM_SEEK_CUR :
						ms.Seek(dlibMove, SeekOrigin.Current);
						break;
					case STREAM_SEEK.STREAM_SEEK_END :
						ms.Seek(dlibMove, SeekOrigin.End);
						break;
				}
				// An unknown origin leaves the position unchanged, but the current position is
				// still reported.
				if (IntPtr.Zero != plibNewPosition) {
					Marshal.WriteInt64(plibNewPosition, ms.Position);
				}
			}
			void UCOMIStream.CopyTo(UCOMIStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten) {
				byte [] b = new byte[512];
				int i = 0;
				// At most cb bytes are copied, and never past the end of the data. With cb = 1000
				// and 600 bytes left, 600 are sent, in chunks of 512 and 88.
				int small = (int)Math.Min(cb, ms.Length - ms.Position);

				while (small > 0) {
					int n = Math.Min(small, b.Length);
					ms.Read(b, 0, n);
					pstm.Write(b, n, IntPtr.Zero);
					i += n;
					small -= b.Length;
				}
				// The same count is reported as both read and written, as a 64-bit value.
				if (IntPtr.Zero != pcbRead) {
					Marshal.WriteInt64(pcbRead, i);
				}
				if (IntPtr.Zero != pcbWritten) {
					Marshal.WriteInt64(pcbWritten, i);
				}

			}
			void UCOMIStream.Revert() {
				throw new NotSupportedException();
			}
			void UCOMIStream.Write(byte [] pv, int cb, IntPtr pcbWritten) {
				ms.Write(pv, 0, cb);
				if (IntPtr.Zero != pcbWritten) {
					// The count is written as 32 bits, matching the ULONG out parameter of
					// IStream::Write.
					Marshal.WriteInt32(pcbWritten, cb);
				}
			}
			void UCOMIStream.UnlockRegion(long libOffset, long cb, int dwLockType) {
				throw new NotSupportedException();
			}
			void UCOMIStream.SetSize(long libNewSize) {
				ms.SetLength(libNewSize);
			}
			void UCOMIStream.Read(byte [] pv, int cb, IntPtr pcbRead) {
				
				int n = ms.Read(pv, 0, cb);
				if (IntPtr.Zero != pcbRead) {
					Marshal.WriteInt32(pcbRead, n);
				}
			}
			void UCOMIStream.Stat(out STATSTG pstatstg, int grfStatFlag) {
				pstatstg				= new STATSTG();

				long now = DateTime.Now.ToFileTime();

				// The 64-bit FILETIME is split into halves. For 0x01D0000012345678, low is
				// 0x12345678 and high is 0x01D00000.
				pstatstg.atime.dwLowDateTime = (int)(now & 0xffffffffL);
				pstatstg.atime.dwHighDateTime = (int)(now >> 32);
				pstatstg.cbSize			= this.Length;
				pstatstg.clsid			= Guid.Empty;
				// Creation, access and modification times are all set to the moment of the call.
				pstatstg.ctime			= pstatstg.atime;
				pstatstg.grfLocksSupported = 0;
				pstatstg.grfMode		= (ms.CanWrite ? 2 : 0);  // "2" is STGM_READWRITE -- see the MSDN documentation...
				pstatstg.grfStateBits	= 0;
				pstatstg.mtime			= pstatstg.atime;
				if ((1 & grfStatFlag) == 0) { // "1" is STATFLAG_NONAME, set when no name is wanted -- see the MSDN documentation...
					pstatstg.pwcsName		= "Stream #0";
				} else {
					pstatstg.pwcsName		= null;
				}
				pstatstg.type			= 2;   // "2" is STGTY_STREAM -- see the MSDN documentation...

			}

			public object Clone() {
				UCOMIStreamOnByteArray s = new UCOMIStreamOnByteArray();
				// A writable source is copied into a new growable stream. A read-only source gets
				// a read-only copy of its bytes.
				if (ms.CanWrite) ms.WriteTo(s.ms);
				else s.ms = new MemoryStream(ms.ToArray(), false);
				s.ms.Position = ms.Position;	// a clone starts at the same seek pointer, in the same mode
				return s;
			}

			#endregion "IStream" implementation

			#region "Stream" implementation

			/// <summary>
			/// Begins an asynchronous read operation.
			/// </summary>
			/// <param name="buffer"></param>
			/// <param name="offset"></param>
			/// <param name="count"></param>
			/// <param name="callback"></param>
			/// <param name="state"></param>
			/// <returns></returns>
			public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state) {
				return ms.BeginRead(buffer, offset, count, callback, state);
			}

			/// <summary>
			/// Begins an asynchronous write operation.
			/// </summary>
			/// <param name="buffer"></param>
			/// <param name="offset"></param>
			/// <param name="count"></param>
			/// <param name="callback"></param>
			/// <param name="state"></param>
			/// <returns></returns>
			public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state) {
				return ms.BeginWrite(buffer, offset, count, callback, state);
			}

			/// <summary>
			/// Gets a value indicating whether the current stream supports reading.
			/// </summary>
			public override bool CanRead {
				get { return ms.CanRead; }
			}

			/// <summary>
			/// Gets a value indicating whether the current stream supports seeking.
			/// </summary>
			public override bool CanSeek {
				get { return ms.CanSeek; }
			}

			/// <summary>
			/// Gets a value indicating whether the current stream supports writing.
			/// </summary>
			public override bool CanWrite {
				get { return ms.CanWrite; }
			}

			/// <summary>
			/// Closes the current stream and releases any resources associated with the current stream.
			/// </summary>
			public override void Close() {
				ms.Close();
			}

			/// <summary>
			/// Waits for the pending asynchronous read to complete.
			/// </summary>
			/// <param name="ar"></param>
			/// <returns></returns>
			public override int EndRead(IAsyncResult ar) {
				return ms.EndRead(ar);
			}

			/// <summary>
			/// Ends an asynchronous write operation.
			/// </summary>
			/// <param name="ar"></param>
			public override void EndWrite(IAsyncResult ar) {
				ms.EndWrite(ar);
			}

			/// <summary>
			/// Clears all buffers for this stream and causes any buffered data to be written to the underlying device.
			/// </summary>
			public override void Flush() {
				ms.Flush();
			}

			/// <summary>
			/// Gets the length in bytes of the stream.
			/// </summary>
			public override long Length {
				get { return ms.Length; }
			}

			/// <summary>
			/// Gets or sets the position within the current stream.
			/// </summary>
			public override long Position {
				get { return ms.Position; }
				set { ms.Position = value; }
			}

			/// <summary>
			/// Reads a block of bytes from the stream and writes the data in a given buffer.
			/// </summary>
			/// <param name="buffer"></param>
			/// <param name="offset"></param>
			/// <param name="count"></param>
			/// <returns></returns>
			public override int Read(byte[] buffer, int offset, int count) {
				return ms.Read(buffer, offset, count);
			}

			/// <summary>
			/// Reads a byte from the stream and advances the position within the stream by one byte, or returns -1 if at the end of the stream.
			/// </summary>
		    /// <returns></returns>
			public override int ReadByte() {
				return ms.ReadByte();
			}

			/// <summary>
			/// Sets the position within the current stream.
			/// </summary>
			/// <param name="offset"></param>
			/// <param name="origin"></param>
			/// <returns></returns>
			public override long Seek(long offset, SeekOrigin origin) {
				return ms.Seek(offset, origin);
			}

			/// <summary>
			/// Sets the length of the current stream.
			/// </summary>
			/// <param name="length"></param>
			public override void SetLength(long length) {
				ms.SetLength(length);
			}

			/// <summary>
			/// Writes a block of bytes to the current stream using data read from a buffer.
			/// </summary>
			/// <param name="buffer"></param>
			/// <param name="offset"></param>
			/// <param name="count"></param>
			public override void Write(byte[] buffer, int offset, int count) {
				ms.Write(buffer, offset, count);
			}

			/// <summary>
			/// Writes a byte to the current position in the stream and advances the position within the stream by one byte.
			/// </summary>
			/// <param name="value"></param>
			public override void WriteByte(byte value) {
				ms.WriteByte(value);
			}


			#endregion "Stream" implementation

		}
	

		BinaryFormatter fmt;

		/// <summary>
		/// Constructs a new "com-aware" binary formatter.
		/// </summary>
		public ComAwareBinaryFormatter() 
		{
			fmt = new BinaryFormatter();
			// Simple style writes assembly names without version, so the reading side need not
			// hold the exact same assembly version.
			fmt.AssemblyFormat		= FormatterAssemblyStyle.Simple;
		}
		
		#region "Serialization"

		/// <summary>
		/// Given a byte array, return its managed-object form.
		/// </summary>
		/// <param name="b"></param>
		/// <returns></returns>
		public object Deserialize(byte[] b) {
			return null == b ? null : Deserialize(b, 0, b.Length);
		}

		/// <summary>
		/// For interop with COM IStream objects, we must be able to parse backing byte streams.
		/// </summary>
		/// <param name="b"></param>
		/// <param name="offset"></param>
		/// <param name="count"></param>
		/// <returns></returns>
		public object Deserialize(byte[] b, int offset, int count) {
			if (null == b) return null;
			UCOMIStreamOnByteArray stm;
			stm = new UCOMIStreamOnByteArray(b, offset, count, false);
			Debug.Assert(stm.CanSeek);
			byte[] comIndicator;

			// The first byte picks the format: 1 means a COM object, and any other value,
			// including -1 from an empty range, goes to BinaryFormatter.
			if (1 == stm.ReadByte()) {
				Guid classID, clsidIPersistStream;
				comIndicator = new byte[16];
				// The layout after the marker must match Serialize: a 16-byte class id, a 4-byte
				// length, that many UTF-8 bytes of the type name, then the object's own
				// IPersistStream data.
				stm.Read(comIndicator, 0, comIndicator.Length);
				classID = new Guid(comIndicator);

				comIndicator = new byte [4];
				stm.Read(comIndicator, 0, comIndicator.Length);

				comIndicator = new byte[BitConverter.ToInt32(comIndicator, 0)];
				stm.Read(comIndicator, 0, comIndicator.Length);

				string assemblyQualifiedName = Encoding.UTF8.GetString(comIndicator, 0, comIndicator.Length);

				UCOMIPersistStream ps;
				clsidIPersistStream = new Guid("00000109-0000-0000-C000-000000000046");

				IntPtr ppv = IntPtr.Zero;
				// The 1 is CLSCTX_INPROC_SERVER. The interface id asked for is that of
				// IPersistStream, the same id as on UCOMIPersistStream.
				int rc = CoCreateInstance(ref classID, IntPtr.Zero, 1, ref clsidIPersistStream, ref ppv);
				// A negative HRESULT is a failure, so no wrapper is made from ppv.
				if (rc < 0) Marshal.ThrowExceptionForHR(rc);
				ps = Marshal.GetTypedObjectForIUnknown(ppv, typeof(UCOMIPersistStream)) as UCOMIPersistStream;
				// The wrapper holds its own reference, so the one from CoCreateInstance is
				// released here, even when Load throws.
				try { ps.Load(stm); }
				finally { Marshal.Release(ppv); }

				// If the recorded type cannot be loaded here, the caller gets the bare
				// IPersistStream wrapper instead of an exception.
				try {
					Type t = Type.GetType(assemblyQualifiedName, true);
					return Marshal.CreateWrapperOfType(ps, t);
				} catch (Exception e) {
					System.Console.WriteLine(e.ToString());
					return ps;
				}
			} else {
				return fmt.Deserialize(stm);
			}
		}

		/// <summary>
		/// Method used to create a byte array that represents the given object.
		/// </summary>
		/// <param name="o"></param>
		/// <returns></returns>
		public byte[] Serialize(object o) {
			if (null == o) return null;

			UCOMIStreamOnByteArray stm;
			stm = new UCOMIStreamOnByteArray();
			Debug.Assert(stm.CanSeek);

			// Only runtime-callable wrappers take the COM path; every other object is written with
			// marker 0 and BinaryFormatter.
			if (Marshal.IsComObject(o)) {
				stm.WriteByte(1);
				UCOMIPersistStream ps = o as UCOMIPersistStream;
				if (null == ps) throw new NotImplementedException("The specified object does not implement the IPersistStream COM interface, needed to serialize the object for network transport.");
				Guid classID;
				ps.GetClassID(out classID);
				byte[] comIndicator = classID.ToByteArray();
				stm.Write(comIndicator, 0, comIndicator.Length);
				// The length prefix uses the machine's byte order, so a reader with a different
				// order would read a wrong name length.
				comIndicator = Encoding.UTF8.GetBytes(o.GetType().AssemblyQualifiedName);
				stm.Write(BitConverter.GetBytes(comIndicator.Length), 0, 4);
				stm.Write(comIndicator, 0, comIndicator.Length);
				// Passing false leaves the object's dirty flag as it was.
				ps.Save(stm, false);
			} else {
				stm.WriteByte(0);
				fmt.Serialize(stm, o);
			}

			

			// Only the bytes written are returned, not the spare capacity of the buffer.
			return stm.ToByteArray();
		}

		#endregion "Serialization"


		/// <summary>
		/// This CoCreateInstance method is customized for Interop work.
		/// ref: http://msdn.microsoft.com/library/default.asp?url=/library/en-us/cpguide/html/cpconusingcom.asp
		/// </summary>
		/// <param name="ClassGuid"></param>
		/// <param name="pUnkOuter"></param>
		/// <param name="dwClsContext"></param>
		/// <param name="InterfaceGuid"></param>
		/// <param name="Result"></param>
		/// <returns></returns>
		[DllImport("ole32", CallingConvention=CallingConvention.StdCall)]
		private static extern int CoCreateInstance(ref Guid ClassGuid, IntPtr pUnkOuter, int dwClsContext, 
													ref Guid InterfaceGuid, ref IntPtr Result);
		
	}
}
