using System.Runtime.CompilerServices;

namespace SolmeRen.ViewModel
{
	public class OCRRegisterViewModel
	{
		/// <summary>
		/// Virtual so a derived type can override both accessors.
		/// </summary>
		public virtual string RechargeCode
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get;
			[MethodImpl(MethodImplOptions.NoInlining)]
			set;
		}
	}
}
