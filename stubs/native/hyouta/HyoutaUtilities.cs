// Stand-in for the HyoutaUtilities library, which GprScanner and RangeBackup import with a using
// directive but take nothing from.
namespace HyoutaUtilities
{
}
