// Stands in for the game's StringExtensionMethods (plain stand-in, not the real thing): a deterministic string hash and an ordinal prefix test.
public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int num = 5381;
            int num2 = num;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                num = ((num << 5) + num) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0')
                {
                    break;
                }
                num2 = ((num2 << 5) + num2) ^ str[i + 1];
            }
            return num + num2 * 1566083941;
        }
    }

    public static bool CustomStartsWith(this string a, string b)
    {
        return a.StartsWith(b, System.StringComparison.Ordinal);
    }
}
