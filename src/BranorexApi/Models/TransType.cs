namespace LormeDor.Front.Branorex.BranorexApi.Models
{
	/// <summary>
	/// Вид транзакции BRANOREX (атрибут Kind в TransactionsEx).
	/// </summary>
	public static class TransType
	{
		/// <summary>
		/// Kind is compared as a raw int, so renumbering these changes the transmitted value.
		/// </summary>
		public const int Начисление = 0;

		public const int Списание = 1;
	}
}
