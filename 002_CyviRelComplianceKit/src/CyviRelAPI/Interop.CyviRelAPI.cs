namespace CyviRelAPI
{
}
