// Stand-in for the platform assembly Splatform: who the local user is on the distribution platform.
namespace Splatform
{
    public interface IUser
    {
        PlatformUserID PlatformUserID { get; }
    }

    public interface IDistributionPlatform
    {
        IUser LocalUser { get; }
    }

    /// <summary>A platform's user id, written as "Platform_id", such as "Steam_76561198000000001".</summary>
    public readonly struct PlatformUserID
    {
        public PlatformUserID(string platform, string id) { Platform = platform; Id = id; }
        public string Platform { get; }
        public string Id { get; }
        public override string ToString() => Platform + "_" + Id;
    }

    public static class PlatformManager
    {
        /// <summary>Set once by the game at start-up; null until then.</summary>
        public static IDistributionPlatform DistributionPlatform { get; private set; }

        public static void Initialize(IDistributionPlatform platform) { DistributionPlatform = platform; }
    }

    /// <summary>The platform the game was started on, with the local user it was started as.</summary>
    public sealed class LocalPlatform : IDistributionPlatform, IUser
    {
        public LocalPlatform(PlatformUserID user) { PlatformUserID = user; }
        public IUser LocalUser => this;
        public PlatformUserID PlatformUserID { get; }
    }
}
