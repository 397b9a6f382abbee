/*
 * Aliases an id as the first 8 bytes (16 lowercase hex characters) of its HMAC-SHA256 under the
 * secret.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace BazaarAssistant.Recorder;

public sealed class OpponentAnonymizer(byte[] secret)
{
    public string Alias(string id) => Convert.ToHexStringLower(HMACSHA256.HashData(secret, Encoding.UTF8.GetBytes(id)), 0, 8);
}
