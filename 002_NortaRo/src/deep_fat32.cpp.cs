using Claunia.PropertyList;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
namespace NortaRo
{
	internal partial class DeepFat32 : DeepAbstract
	{
		private unsafe Fat32Scanner* fatScanner;
		private void Destroy()
		{
			ReleaseNative();
		}

		/// <summary>
		/// fatScanner starts null, so ReleaseNative has nothing to free until a scanner is set.
		/// </summary>
		public unsafe DeepFat32(DeepScanner scanner, ulong block) : base(scanner, block)
		{
			bool flag = false;
			try
			{
				fatScanner = null;
				flag = true;
			}
			finally
			{
				if (!flag)
				{
					base.Dispose(true);
				}
			}
		}

		/// <summary>
		/// Native release runs on both paths; base disposal always follows.
		/// </summary>
		protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0)
		{
			try
			{
				if (A_0)
				{
					ReleaseNative();
				}
				else
				{
					ReleaseNative();
				}
			}
			finally
			{
				base.Dispose(A_0);
			}
		}
	}
}
