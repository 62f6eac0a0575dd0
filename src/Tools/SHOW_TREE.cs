/*
 * Declares two enums with three members each, valued 0, 1 and 2 by default.
 */
namespace ALVOTOR.Tools
{
	public enum SHOW_TREE { ALL, NORMAL, SELECT }
	public enum SHOW_TREE_FILTER { ALL, SETS_DIF, DEFAULT_DIF }
}
