/*
 * Carries a fixed user-facing message and keeps the raw response body separately in ResponseBody.
 */
namespace WelroVex.Studio.Infrastructure.Library;

public sealed class InsufficientRemoteStorageException : Exception
{
    public InsufficientRemoteStorageException(string body)
        : base("Dung lượng thư viện cloud đã hết theo gói. Hãy xóa bớt hoặc nâng gói.")
    {
        ResponseBody = body;
    }

    public string ResponseBody { get; }
}
