/*
 * Builds a four-character string of random decimal digits using Unity's random generator, for
 * example "0472"; leading zeros are kept because the result is text.
 */
using System;
using UnityEngine;

public class CodeGenerate : MonoBehaviour
{
    public static string GetCode()
    {
        string source = "0123456789";

        // Generate random characters
        char[] randomChars = new char[4];
        for (int i = 0; i < randomChars.Length; i++)
        {
            // The integer overload of Range excludes the upper bound, so indices run 0 to 9 and
            // every digit can appear.
            randomChars[i] = source[UnityEngine.Random.Range(0, source.Length)];
        }

        // Create result string
        string result = "";
        for (int i = 0; i < randomChars.Length; i++)
        {
            result += randomChars[i];
        }

        return result;
    }
}
