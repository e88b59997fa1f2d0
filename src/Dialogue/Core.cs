// The namespace that Rules/SituationDef.cs and Companions import; it holds no type of its own.
namespace PRIRONOR.Dialogue.Core
{
}
