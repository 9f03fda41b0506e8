using System;
using System.Runtime.InteropServices;

namespace TalriVia
{
	/// <summary>Unmanaged memory and structure copies for the native interfaces.</summary>
	public static class INTEROP_UTIL
	{
		public static void alloc_unmanaged_data(ref IntPtr ptr, int size)
		{
			free_unmanaged_data(ref ptr);
			ptr = Marshal.AllocHGlobal(size);
		}

		public static void free_unmanaged_data(ref IntPtr ptr)
		{
			if (ptr != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(ptr);
				ptr = IntPtr.Zero;
			}
		}

		public static void alloc_unmanaged_data_and_copy_structure(ref IntPtr ptr, object structure)
		{
			alloc_unmanaged_data(ref ptr, Marshal.SizeOf(structure));
			Marshal.StructureToPtr(structure, ptr, false);
		}

		/// <summary>Frees what the structure's fields point to, then the structure itself.</summary>
		public static void free_unmanaged_data_structure(ref IntPtr ptr, Type type)
		{
			if (ptr != IntPtr.Zero)
			{
				Marshal.DestroyStructure(ptr, type);
				free_unmanaged_data(ref ptr);
			}
		}

		public static object copy_byte_array_to_structure(byte[] data, int offset, Type type)
		{
			GCHandle handle = GCHandle.Alloc(data, GCHandleType.Pinned);
			try
			{
				return Marshal.PtrToStructure(new IntPtr(handle.AddrOfPinnedObject().ToInt64() + offset), type);
			}
			finally
			{
				handle.Free();
			}
		}

		/// <summary>
		/// Copies a structure into data at offset; with data null, into a new array of the
		/// structure's size, which is returned.
		/// </summary>
		public static byte[] copy_structure_to_byte_array(object structure, byte[] data, int offset)
		{
			int size = Marshal.SizeOf(structure);
			if (data == null)
				data = new byte[size + offset];
			IntPtr ptr = Marshal.AllocHGlobal(size);
			try
			{
				Marshal.StructureToPtr(structure, ptr, false);
				Marshal.Copy(ptr, data, offset, size);
				Marshal.DestroyStructure(ptr, structure.GetType());
			}
			finally
			{
				Marshal.FreeHGlobal(ptr);
			}
			return data;
		}
	}
}
