/*
 * Checks ErrorCatalog.Get against the ErrorCodes constants. Every named code except Unknown must
 * have its own entry, blank or unrecognized codes must get the Unknown entry, and whitespace
 * around a known code is ignored.
 */
using System.Reflection;
using Xunit;

namespace ObreRia.Tests;

public class ErrorCatalogTests
{
    private static readonly (string Title, string Description) Fallback = ErrorCatalog.Get(ErrorCodes.Unknown);

    /// <summary>
    /// Reads every public static constant of ErrorCodes by reflection, so a newly added code is
    /// covered without changing the test.
    /// </summary>
    private static string[] KnownCodes() => typeof(ErrorCodes)
        .GetFields(BindingFlags.Public | BindingFlags.Static)
        .Select(f => (string)f.GetRawConstantValue()!)
        .Where(c => c != ErrorCodes.Unknown)
        .ToArray();

    [Fact]
    public void EveryCodeHasItsOwnText()
    {
        var codes = KnownCodes();
        var texts = codes.Select(ErrorCatalog.Get).ToArray();

        Assert.NotEmpty(codes);
        Assert.All(texts, t => Assert.NotEqual(Fallback, t));
        // The number of distinct descriptions must equal the number of codes, so two codes sharing
        // one description make the test fail.
        Assert.Equal(codes.Length, texts.Select(t => t.Description).Distinct().Count());
    }

    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("   ")]
    [InlineData("0x300")]
    [InlineData("0xffffff")]
    [InlineData("0x0003 00")]
    public void BlankAndUnknownCodesGetTheFallback(string? code)
    {
        Assert.Equal(Fallback, ErrorCatalog.Get(code));
    }

    [Fact]
    public void SurroundingSpacesAreForgiven()
    {
        Assert.Equal(ErrorCatalog.Get(ErrorCodes.NetworkTimeout), ErrorCatalog.Get(" \t0x000302 "));
        Assert.NotEqual(Fallback, ErrorCatalog.Get(" 0x000302 "));
    }
}
