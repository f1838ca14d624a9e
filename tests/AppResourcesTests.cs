/*
 * Switches AppResources to the fr-FR culture and checks three texts, then reads every public
 * string property by reflection; the three names in hidden must give null and every other one a
 * non-empty text.
 */
using System.Globalization;
using System.Linq;
using System.Reflection;
using SSLAdminTool.CommonResources;
using Xunit;

public class AppResourcesTests
{
    [Fact]
    public void EveryPropertyWithAText_ReturnsIt_AlsoForACultureWithoutResources()
    {
        AppResources.Culture = CultureInfo.GetCultureInfo("fr-FR");
        Assert.Equal("ARS", AppResources.About_ARS);
        Assert.Equal("&Arabic", AppResources.Arabic_ID);
        Assert.Equal("Attention:\nMissing sig/cert files or read/write error.", AppResources.Missing_Certs_and_Sigs);
        string[] hidden = { "All_Rights_Reserved", "This_Product_Is_Licensed", "Unauthorized_Reproduction" };
        foreach (PropertyInfo property in typeof(AppResources).GetProperties().Where(p => p.PropertyType == typeof(string)))
        {
            string value = (string)property.GetValue(null);
            // The property name is the assertion message, so a failure reports which property
            // broke.
            Assert.True(hidden.Contains(property.Name) ? value == null : !string.IsNullOrEmpty(value), property.Name);
        }
    }
}
