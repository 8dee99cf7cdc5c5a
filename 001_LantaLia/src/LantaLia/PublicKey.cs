/*
 * Holds one PEM-formatted public key as a single string: a leading newline, the BEGIN marker,
 * newline-separated base64 lines, and the END marker with no trailing newline. Callers read Value
 * directly.
 */
namespace LantaLia
{
  public static class PublicKey
  {
    public static string Value =
      "\n-----BEGIN PUBLIC KEY-----\n" +
      "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAtbBKVQv+0qvD6uJaJ6Ym\n" +
      "qE6xSBsfAatSoAz/gbzgJk96Wbec1AMtySKUF/cHienDSRB1XmH+SUxwQCxtwzbA\n" +
      "smPJi7dC2mzBXxqltWEEu5lu/ZzgJQAI/69Nv9A53Gl7E7z+djdZ3TPy8fAduH99\n" +
      "YBD1xtIXGPFFxwUC1mjEOdXaKG7nAJcj1hrFIPHIJRoNiGVZlnBKgeNaYzQsQ2yq\n" +
      "3DcJEXc+RL17JyV3lCYvLLago+ZJqHpp7bRmKSXS6YiK+ugWEMsGbaL6Bijl0qlB\n" +
      "Zs6/szoPOU0kcPpyhUJO0+RmgOK38fKnRsIQ9pOsLq0HLvFuKytoNyrRE1NSRByL\n" +
      "/QIDAQAB\n" +
      "-----END PUBLIC KEY-----";
  }
}
