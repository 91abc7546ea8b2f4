// The module's own native classes, which the managed half reaches only through pointers.
internal struct CFlipFlatFWApp
{
}

internal struct CFlipFlatFW
{
}
