using System.Net;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using MySql.Data.MySqlClient;
using Xunit;

// Drives the page served by ./run.sh as a browser does, and sets up and reads its tables.
public class MappingStoreTests
{
    const string Url = "http://127.0.0.1:8080/mapping_store.aspx";
    static readonly HttpClient Http = new HttpClient();
    static readonly string ConnectionString = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "../../../../src/Web.config"))
        .Descendants("add").First(a => (string?)a.Attribute("name") == "pos").Attribute("connectionString")!.Value;

    // Food (1) is mapped to Chiang Mai, Drink (2) is not mapped, Old (3) is deleted.
    public MappingStoreTests()
    {
        Sql("DELETE FROM ponta_mappingstore; DELETE FROM productlevel; DELETE FROM ponta_mappingregionbranch;" +
            "INSERT INTO productlevel VALUES (1, 'Food', 0), (2, 'Drink', 0), (3, 'Old', 1);" +
            "INSERT INTO ponta_mappingregionbranch VALUES ('B01', 'Bangkok'), ('B02', 'Chiang Mai');" +
            "INSERT INTO ponta_mappingstore VALUES (1, 'B02', @code, 'Store One', 'A');", ("@code", "S01"));
    }

    static object? Sql(string sql, params (string Name, object Value)[] values)
    {
        using var con = new MySqlConnection(ConnectionString);
        con.Open();
        using var cmd = new MySqlCommand(sql, con);
        foreach (var (name, value) in values) cmd.Parameters.AddWithValue(name, value);
        return cmd.ExecuteScalar();
    }

    static string? Mapping(int level) =>
        (string?)Sql("SELECT CONCAT_WS('|', BranchCode, StoreCode, StoreName, StoreType) FROM ponta_mappingstore WHERE ProductLevelID=@id", ("@id", level));

    static string Get() => Http.GetStringAsync(Url).Result;

    // Posts the form back with its hidden fields, text boxes and selects, as clicking the link `target` does.
    static string Post(string page, string target, Dictionary<string, string>? change = null)
    {
        var form = new Dictionary<string, string>();
        foreach (Match m in Regex.Matches(page, "<input[^>]*name=\"([^\"]*)\"[^>]*?(?:value=\"([^\"]*)\")?[^>]*>"))
            form[WebUtility.HtmlDecode(m.Groups[1].Value)] = WebUtility.HtmlDecode(m.Groups[2].Value);
        foreach (Match m in Regex.Matches(page, "<select name=\"([^\"]*)\".*?(?:selected=\"selected\" )?value=\"([^\"]*)\"", RegexOptions.Singleline))
            form[WebUtility.HtmlDecode(m.Groups[1].Value)] = m.Groups[2].Value;
        form["__EVENTTARGET"] = target;
        foreach (var pair in change ?? new()) form[pair.Key] = pair.Value;
        var answer = Http.PostAsync(Url, new FormUrlEncodedContent(form)).Result;
        Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
        return answer.Content.ReadAsStringAsync().Result;
    }

    static string Cells(string page) =>
        string.Join("|", Regex.Matches(page, "<td>([^<]*)</td>").Select(m => m.Groups[1].Value));

    [Fact]
    public void ListsLevelsThatAreNotDeletedWithTheirStores()
    {
        string page = Get();
        Assert.Equal("Chiang Mai|Food|S01|Store One|A||Drink|&nbsp;|&nbsp;|&nbsp;", Cells(page));
        Assert.DoesNotContain("Old", page);
    }
}
