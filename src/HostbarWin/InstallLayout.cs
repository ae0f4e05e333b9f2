/*
 * Names two install layouts: a single executable or a directory.
 */
namespace HostbarWin;

public enum InstallLayout
{
    SingleExe,
    Directory,
}
