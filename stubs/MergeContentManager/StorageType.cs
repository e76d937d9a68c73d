// Stand-in for the MergeContentManager library: where the files to move are kept.
namespace MergeContentManager
{
    public enum StorageType
    {
        CF
    }
}
