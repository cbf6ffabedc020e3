using System.Runtime.InteropServices;

namespace MelsaRa.AppBuster.WinApp.Promotion.Authenticate
{
	/// <summary>
	/// RAII wrapper for memory allocated from unmanaged memory
	/// </summary>
	internal sealed class UnmanagedPointer : IDisposable
	{
		/// <summary>
		/// Construct a new smart pointer
		/// </summary>
		/// <param name="ptr">Pointer to manage</param>
		/// <param name="method">Method to use for freeing the pointer when the Dispose method is called</param>
		internal UnmanagedPointer(IntPtr ptr, AllocMethod method)
		{
			this.m_meth = method;
			this.m_ptr = ptr;
		}

		/// <summary>
		/// Frees the memory if Dispose was never called.
		/// </summary>
		~UnmanagedPointer()
		{
			Dispose(false);
		}

		private void Dispose(bool disposing)
		{
			if (m_ptr != System.IntPtr.Zero)
			{
				// An AllocMethod other than HGlobal or CoTaskMem frees nothing, but the pointer is
				// still zeroed.
				if (AllocMethod.HGlobal == m_meth)
				{
					Marshal.FreeHGlobal(m_ptr);
				}
				else if (AllocMethod.CoTaskMem == m_meth)
				{
					Marshal.FreeCoTaskMem(m_ptr);
				}
				// Zeroed so that a second Dispose, or the finalizer after Dispose, frees nothing
				// twice.
				this.m_ptr = System.IntPtr.Zero;
			}
			if (disposing)
			{
				System.GC.SuppressFinalize(this);
			}
		}

		public void Dispose()
		{
			Dispose(true);
		}


		/// <summary>
		/// Returns zero after disposal.
		/// </summary>
		public static implicit operator IntPtr(UnmanagedPointer ptr)
		{
			return ptr.m_ptr;
		}

		private System.IntPtr m_ptr;
		private AllocMethod m_meth;
	}
}
