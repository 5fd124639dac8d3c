/*
 * Holds one settable, overridable string property with no validation or behaviour.
 */
namespace SolmeRen.ViewModel
{
	public class OCRRegisterViewModel
	{
		public virtual string RechargeCode { get; set; }
	}
}
