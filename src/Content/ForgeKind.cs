/*
 * Names the two forged tool kinds, pickaxe and axe.
 */
namespace Elvatec.Content
{
    internal enum ForgeKind { Pickaxe, Axe }
}
