namespace Wild
{
}
