/*
 * Wraps either data or an error message. Success depends only on Error being null, empty or
 * whitespace, so a result built from data counts as successful until Error is set.
 */
namespace LormeDor.Front.Branorex.BranorexApi.Models
{
	public class ResponseResult<T>
	{
		public ResponseResult(string error) => this.Error = error;
		public ResponseResult(T data) => Data = data;


		public string Error { get; set; }

		public bool IsSuccess => string.IsNullOrWhiteSpace(this.Error);

		public T Data { get; set; }
	}
}
