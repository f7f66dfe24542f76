/*
 * Exposes the program data path used for shared tables, read-only.
 */
namespace DravaZo.Functions;

public interface ISharedTableEnvironment
{
    string TableProgramDataPath { get; }
}
