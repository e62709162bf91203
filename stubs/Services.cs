// Stand-in for Unity Gaming Services Core and Authentication. Service calls complete on a later
// frame; their files are in the folder BUZZER_ROOMS names (default: buzzer-rooms in the temp folder).

namespace Unity.Services.Core
{
    public static class UnityServices
    {
        internal static string Folder => Directory.CreateDirectory(Environment.GetEnvironmentVariable("BUZZER_ROOMS") ?? Path.Combine(Path.GetTempPath(), "buzzer-rooms")).FullName;

        public static Task InitializeAsync() => Later(() => 0);

        internal static async Task<T> Later<T>(Func<T> call)
        {
            await Task.Yield();
            return call();
        }
    }
}

namespace Unity.Services.Authentication
{
    public class AuthenticationService
    {
        public static AuthenticationService Instance { get; } = new();
        public event Action SignedIn;
        public string PlayerId { get; private set; }

        public Task SignInAnonymouslyAsync() => Core.UnityServices.Later(() =>
        {
            PlayerId = Guid.NewGuid().ToString("N");
            SignedIn?.Invoke();
            return 0;
        });
    }
}
