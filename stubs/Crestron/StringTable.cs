// Stand-in for the driver's hidden string table: rc(id) names the id and decodes nothing.
public static class StringTable
{
    public static string rc(int id)
    {
        return "[rc " + id + "]";
    }
}
