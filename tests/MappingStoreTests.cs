/*
 * Integration tests for the store-mapping page, each starting from tables the constructor resets.
 * A test fetches the page, scrapes its form fields with regexes, and posts them back with a
 * control's name as the event target to act like a click on a grid link. Results are checked in
 * the returned HTML, through alert scripts and table cells, and directly in ponta_mappingstore
 * through Mapping.
 */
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
    /// <summary>
    /// Reads the connection string named pos from the web app's Web.config, four directories above
    /// the test output folder, so tests and page use one database.
    /// </summary>
    static readonly string ConnectionString = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "../../../../src/Web.config"))
        .Descendants("add").First(a => (string?)a.Attribute("name") == "pos").Attribute("connectionString")!.Value;

    // Food (1) is mapped to Chiang Mai, Drink (2) is not mapped, Old (3) is deleted.
    public MappingStoreTests()
    {
        // Deleting first gives every test the same rows whatever an earlier test wrote.
        Sql("DELETE FROM ponta_mappingstore; DELETE FROM productlevel; DELETE FROM ponta_mappingregionbranch;" +
            "INSERT INTO productlevel VALUES (1, 'Food', 0), (2, 'Drink', 0), (3, 'Old', 1);" +
            "INSERT INTO ponta_mappingregionbranch VALUES ('B01', 'Bangkok'), ('B02', 'Chiang Mai');" +
            "INSERT INTO ponta_mappingstore VALUES (1, 'B02', @code, 'Store One', 'A');", ("@code", "S01"));
    }

    /// <summary>
    /// Opens a fresh connection per call and returns the first column of the first row. It returns
    /// null when nothing comes back, which lets Mapping report an unmapped level.
    /// </summary>
    static object? Sql(string sql, params (string Name, object Value)[] values)
    {
        using var con = new MySqlConnection(ConnectionString);
        con.Open();
        using var cmd = new MySqlCommand(sql, con);
        foreach (var (name, value) in values) cmd.Parameters.AddWithValue(name, value);
        return cmd.ExecuteScalar();
    }

    /// <summary>
    /// Joins the four mapping columns with '|' so one comparison checks them all; the seeded Food
    /// row gives B02|S01|Store One|A.
    /// </summary>
    static string? Mapping(int level) =>
        (string?)Sql("SELECT CONCAT_WS('|', BranchCode, StoreCode, StoreName, StoreType) FROM ponta_mappingstore WHERE ProductLevelID=@id", ("@id", level));

    // The page's connections to the server, besides the one asking.
    static long PageConnections() =>
        (long)Sql("SELECT COUNT(*) FROM information_schema.PROCESSLIST WHERE USER='pos' AND ID<>CONNECTION_ID()")!;

    static string Get() => Http.GetStringAsync(Url).Result;

    /// <summary>
    /// The leading space keeps name from matching the end of a longer attribute name. Decoding
    /// turns &amp;amp; back into &amp; as a browser would send it, and a missing attribute yields
    /// an empty string.
    /// </summary>
    static string Attribute(string tag, string name) =>
        WebUtility.HtmlDecode(Regex.Match(tag, " " + name + "=\"([^\"]*)\"").Groups[1].Value);

    // The values a browser sends: hidden fields, text boxes and each select's selected option (else its first).
    static Dictionary<string, string> Fields(string page)
    {
        var form = new Dictionary<string, string>();
        // Takes every input, hidden ones included, since the postback needs the page's own state
        // fields; a later input with the same name overwrites an earlier one.
        foreach (Match m in Regex.Matches(page, "<input[^>]*>"))
            form[Attribute(m.Value, "name")] = Attribute(m.Value, "value");
        // Singleline lets .*? span lines, and the lazy match stops at each select's own closing
        // tag.
        foreach (Match m in Regex.Matches(page, "<select.*?</select>", RegexOptions.Singleline))
        {
            var options = Regex.Matches(m.Value, "<option[^>]*>");
            form[Attribute(m.Value, "name")] = Attribute((options.FirstOrDefault(o => o.Value.Contains("selected")) ?? options[0]).Value, "value");
        }
        return form;
    }

    // Posts the form back as clicking the link `target` does, after the user changed the fields in `change`.
    static string Post(string page, string target, Dictionary<string, string>? change = null)
    {
        var form = Fields(page);
        // __EVENTTARGET tells ASP.NET Web Forms which control raised the postback, so the page
        // runs that link's handler.
        form["__EVENTTARGET"] = target;
        // Applied after the scraped fields, so the user's changes override them.
        foreach (var pair in change ?? new()) form[pair.Key] = pair.Value;
        var answer = Http.PostAsync(Url, new FormUrlEncodedContent(form)).Result;
        // A server error fails here rather than in later checks of the page text.
        Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
        return answer.Content.ReadAsStringAsync().Result;
    }

    // The names of a row's controls: Food is the grid's first row, Drink its second.
    const string Food = "gv_setting$ctl02$", Drink = "gv_setting$ctl03$";

    /// <summary>
    /// Keys are the edit row's control names: the dropdown takes a branch code, and ctl00 to ctl02
    /// take code, name and type, in the order Mapping joins them.
    /// </summary>
    static Dictionary<string, string> Edit(string row, string branch, string code, string name, string type) => new()
    {
        [row + "ddlbranchedit"] = branch, [row + "ctl00"] = code, [row + "ctl01"] = name, [row + "ctl02"] = type
    };

    // Clicks Edit on a row, fills it in and clicks `link` (Update or Cancel).
    static string EditThenClick(string row, string link, string branch, string code, string name, string type) =>
        Post(Post(Get(), row + "editsetting"), row + link, Edit(row, branch, code, name, type));

    /// <summary>
    /// Joins the text of each plain &lt;td&gt;, so a whole grid compares as one string; cells with
    /// attributes or nested tags drop out.
    /// </summary>
    static string Cells(string page) =>
        string.Join("|", Regex.Matches(page, "<td>([^<]*)</td>").Select(m => m.Groups[1].Value));

    [Fact]
    public void ListsLevelsThatAreNotDeletedWithTheirStores()
    {
        string page = Get();
        // Drink has no mapping, so its branch cell is empty, giving A||Drink, and its store cells
        // hold &nbsp;.
        Assert.Equal("Chiang Mai|Food|S01|Store One|A||Drink|&nbsp;|&nbsp;|&nbsp;", Cells(page));
        Assert.DoesNotContain("Old", page);
    }

    [Fact]
    public void EditShowsTheBranchesAndTheRowsStore()
    {
        string page = Post(Get(), Food + "editsetting");
        Assert.Contains(">Bangkok</option>", page);
        // Checks that the edit row is filled from the stored mapping, with the dropdown selecting
        // B02.
        Assert.Equal(Edit(Food, "B02", "S01", "Store One", "A"), Fields(page).Where(f => f.Key.StartsWith(Food)).ToDictionary());
    }

    [Fact]
    public void UpdateOnAnUnmappedLevelInsertsItsMapping()
    {
        string page = EditThenClick(Drink, "updatesetting", "B01", "S02", "Store Two", "B");
        Assert.Contains("alert('Update data complete.')", page);
        // Mapping(2) was null before, so a row here shows the update inserted one.
        Assert.Equal("B01|S02|Store Two|B", Mapping(2));
        Assert.Equal("Chiang Mai|Food|S01|Store One|A|Bangkok|Drink|S02|Store Two|B", Cells(page));
        // Listing, the edit row and saving share one connection, so the pool never needs a second.
        Assert.InRange(PageConnections(), 0, 1);
    }

    [Fact]
    public void UpdateOnAMappedLevelChangesItsMapping()
    {
        string page = EditThenClick(Food, "updatesetting", "B01", "S09", "Store Nine", "C");
        Assert.Contains("alert('Update data complete.')", page);
        Assert.Equal("B01|S09|Store Nine|C", Mapping(1));
    }

    [Fact]
    public void UpdateRefusesAnEmptyFieldAndALongStoreType()
    {
        string page = EditThenClick(Drink, "updatesetting", "B01", "S02", "", "B");
        Assert.Contains("alert('Please insert data.')", page);
        // The text box name still being present shows the page stayed in edit mode.
        Assert.Contains(Drink + "ctl00", page);
        // CC has two characters, one more than the limit.
        page = EditThenClick(Food, "updatesetting", "B01", "S09", "Store Nine", "CC");
        Assert.Contains("alert('Store type max charactor = 1.')", page);
        Assert.Contains(Food + "ctl00", page);
        // Neither refused update wrote anything.
        Assert.Null(Mapping(2));
        Assert.Equal("B02|S01|Store One|A", Mapping(1));
    }

    [Fact]
    public void CancelLeavesEditModeWithoutWriting()
    {
        string page = EditThenClick(Food, "canclesetting", "B01", "S09", "Store Nine", "C");
        // No text boxes remain, so the grid left edit mode.
        Assert.DoesNotContain("type=\"text\"", page);
        Assert.Equal("B02|S01|Store One|A", Mapping(1));
    }

    [Fact]
    public void DeleteConfirmedRemovesAMappingWhoseCodeHoldsAnAmpersand()
    {
        // An ampersand is a character HTML encodes, so this checks that the delete still finds the
        // row after the code passes through the page.
        Sql("UPDATE ponta_mappingstore SET StoreCode=@code", ("@code", "S&1"));
        // confirm_value_delete carries the Yes or No answer the page acts on.
        string page = Post(Get(), Food + "deletesetting", new() { ["confirm_value_delete"] = "Yes" });
        Assert.Contains("alert('Delete complete.')", page);
        Assert.Null(Mapping(1));
        Assert.Equal("|Food|&nbsp;|&nbsp;|&nbsp;||Drink|&nbsp;|&nbsp;|&nbsp;", Cells(page));
    }

    [Fact]
    public void DeleteAnsweredNoDeletesNothing()
    {
        string page = Post(Get(), Food + "deletesetting", new() { ["confirm_value_delete"] = "No" });
        Assert.Contains("alert('You are canceled.')", page);
        Assert.Equal("B02|S01|Store One|A", Mapping(1));
    }

    [Fact]
    public void DeleteOnAnUnmappedLevelIsRefused()
    {
        // Drink has no mapping row, so even a confirmed delete reports failure and leaves Food's
        // row alone.
        string page = Post(Get(), Drink + "deletesetting", new() { ["confirm_value_delete"] = "Yes" });
        Assert.Contains("alert('Delete data failed.')", page);
        Assert.Equal("B02|S01|Store One|A", Mapping(1));
    }
}
