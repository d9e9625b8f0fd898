namespace GarbeNia
{
}
