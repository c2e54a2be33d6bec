/*
 * Lists every product level whose Deleted flag is 0, alongside its store mapping and branch, in a
 * grid where a user can edit or delete that mapping. On the first request Page_Load calls
 * BindTable, which loads a DataTable into ViewState, and BindGrid binds the grid from that stored
 * copy, so switching rows into or out of edit mode needs no new query. When a row enters edit
 * mode, OnRowCreated fills its branch drop-down. OnUpdate inserts a mapping when the product level
 * has none and updates the existing one otherwise. Every handler reuses the objCon field,
 * reopening it only when it is not open.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

using POSMySQL.POSControl;
using MySql.Data.MySqlClient;

public partial class Setting_mapping_store : System.Web.UI.Page
{
    /// <summary>
    /// Starts as an unopened connection; handlers replace it with the result of EstablishConnection
    /// whenever State is not Open.
    /// </summary>
    MySqlConnection objCon = new MySqlConnection();
    CDBUtil objDB = new CDBUtil();
    protected void Page_Load(object sender, EventArgs e)
    {
        if (!IsPostBack)
        {
            try
            {
                // Opening the connection here lets BindTable see it as open and skip a second
                // EstablishConnection call; BindTable catches its own errors, so this alert covers
                // only connection failures.
                objCon = objDB.EstablishConnection();
                BindTable();
            }
            catch(Exception)
            {
                Response.Write("<SCRIPT LANGUAGE='JAVASCRIPT'>alert('connect database failed.')</SCRIPT>");
            }
        }
    }
    public void BindTable()
    {
        try
        {
            objCon = objCon.State == ConnectionState.Open ? objCon : objDB.EstablishConnection();
            // The LEFT JOINs keep product levels that have no mapping, and for those rows the
            // mapping and branch columns come back as DBNull; the edit and delete handlers read
            // that as "no mapping yet".
            DataTable datasetting = objDB.List("SELECT " +
                                            "pl.ProductLevelID, pt.BranchCode, mb.BranchName, pl.ProductLevelName, pt.StoreCode, pt.StoreName, pt.StoreType " +
                                     "FROM productlevel pl LEFT JOIN ponta_mappingstore pt ON pt.ProductLevelID=pl.ProductLevelID " +
                                                                        "LEFT JOIN ponta_mappingregionbranch mb ON pt.BranchCode=mb.BranchCode " +
                                     "WHERE pl.Deleted=0;", objCon);
            // OnRowCreated later reads this stored table by the grid row's index to find the
            // current branch code.
            ViewState["settingtable"] = datasetting;
            // When the query returns no rows, BindGrid is skipped and the grid is not rebound.
            if (datasetting.Rows.Count > 0)
            {
                BindGrid();
            }
        }
        catch (Exception ex)
        {
            Response.Write(ex.ToString());
        }
    }
    protected void BindGrid()
    {
        gv_setting.DataSource = ViewState["settingtable"];
        gv_setting.DataBind();
    }
    protected void OnRowCreated(object sender, GridViewRowEventArgs e)
    {
        // For the row in edit mode, cells are walked in step with the header cells by position hc,
        // so a header text such as "Store Type" picks a one-character limit and a narrower width.
        if (gv_setting.EditIndex == e.Row.RowIndex)
        {
            int hc = 0;
            foreach (TableCell cell in e.Row.Cells)
            {

                if (cell.Controls.Count > 0)
                {
                    if (cell.Controls[0] is TextBox)
                    {
                        TextBox tb = new TextBox();
                        tb.ID = "txt" + gv_setting.HeaderRow.Cells[hc].Text.Replace(" ", "");
                        if (gv_setting.HeaderRow.Cells[hc].Text.Equals("Store Type"))
                        {
                            tb.Attributes.Add("MaxLength", "1");
                            tb.Attributes.Add("ItemStyle-Width", "50px");
                        }
                        else
                        {
                            tb.Attributes.Add("ItemStyle-Width", "150px");
                        }

                    }
                }
                hc += 1;
            }

        }
        // The bitwise test also matches rows whose state is Edit combined with Alternate, which an
        // equality check against Edit would miss.
        if (e.Row.RowType == DataControlRowType.DataRow && (e.Row.RowState & DataControlRowState.Edit) > 0)
        {
            objCon = objCon.State == ConnectionState.Open ? objCon : objDB.EstablishConnection();
            DropDownList ddlbranch = (DropDownList)e.Row.FindControl("ddlbranchedit");
            DataTable dtbranch = objDB.List("SELECT * FROM ponta_mappingregionbranch;", objCon);
            ddlbranch.DataSource = dtbranch;
            ddlbranch.DataTextField = "BranchName";
            ddlbranch.DataValueField = "BranchCode";
            ddlbranch.DataBind();
            // For an unmapped row, Convert.ToString turns DBNull into "", so the drop-down keeps
            // its first item instead of having SelectedValue set to a value that is not in the
            // list.
            if (!Convert.ToString(((DataTable)ViewState["settingtable"]).Rows[e.Row.RowIndex]["BranchCode"]).Equals(""))
            {
                ddlbranch.SelectedValue = Convert.ToString(((DataTable)ViewState["settingtable"]).Rows[e.Row.RowIndex]["BranchCode"]);
            }

        }
        
    }
    protected void OnRowEditing(object sender, GridViewEditEventArgs e)
    {
        // Rebinding from the ViewState copy redraws the chosen row as editable without querying
        // the database.
        gv_setting.EditIndex = e.NewEditIndex;
        this.BindGrid();
    }
    protected void OnUpdate(object sender, EventArgs e)
    {
        // The button's naming container is its grid row; that row's index selects the DataKeys
        // entry, whose first value is the ProductLevelID.
        GridViewRow row = (sender as LinkButton).NamingContainer as GridViewRow;
        int productlevelid = Convert.ToInt32(gv_setting.DataKeys[row.RowIndex].Values[0]);

        try
        {
            DropDownList ddlbranch = (DropDownList)row.FindControl("ddlbranchedit");
            String branchcode = ddlbranch.SelectedValue;
            // Cells 2, 3 and 4 of the edit row hold the store code, name and type text boxes;
            // these indexes must follow the grid's column order.
            String storecode = (row.Cells[2].Controls[0] as TextBox).Text;
            String storename = (row.Cells[3].Controls[0] as TextBox).Text;
            String storetype = (row.Cells[4].Controls[0] as TextBox).Text;
            

            objCon = objCon.State == ConnectionState.Open ? objCon : objDB.EstablishConnection();
            // This lookup chooses the path: no row for this product level means an INSERT, and one
            // or more rows mean an UPDATE.
            DataTable dtsetting = objDB.List("SELECT * FROM ponta_mappingstore WHERE ProductLevelID=" + productlevelid + ";", objCon);
            if (dtsetting.Rows.Count == 0)
            {
                // All three text fields must be non-empty and the store type at most one
                // character; for example "AB" (length 2) is rejected with an alert, while "A" is
                // saved. The branch code from the drop-down is not checked.
                if (storecode.Length > 0 && storename.Length > 0 && storetype.Length > 0)
                {
                    if (storetype.Length > 1)
                    {
                        Response.Write("<SCRIPT LANGUAGE='JAVASCRIPT'>alert('Store type max charactor = 1.')</SCRIPT>");
                    }
                    else
                    {
                        objCon = objCon.State == ConnectionState.Open ? objCon : objDB.EstablishConnection();
                        objDB.sqlExecute("INSERT INTO ponta_mappingstore (ProductLevelID, BranchCode, StoreCode, StoreName, StoreType) " +
                                        "VALUES (" + productlevelid + ", " +
                                                        "'" + MySqlHelper.EscapeString(branchcode) + "'," +
                                                        "'" + MySqlHelper.EscapeString(storecode) + "', " +
                                                        "'" + MySqlHelper.EscapeString(storename) + "', " +
                                                        "'" + MySqlHelper.EscapeString(storetype) + "');", objCon);
                        Response.Write("<SCRIPT LANGUAGE='JAVASCRIPT'>alert('Update data complete.')</SCRIPT>");
                        // Leaving edit mode before BindTable reloads fresh rows, so the grid shows
                        // the saved values in read mode.
                        gv_setting.EditIndex = -1;
                        BindTable();
                    }
                }
                else
                {
                    Response.Write("<SCRIPT LANGUAGE='JAVASCRIPT'>alert('Please insert data.')</SCRIPT>");
                }
            }
            else
            {
                if (storecode.Length > 0 && storename.Length > 0 && storetype.Length > 0)
                {
                    if (storetype.Length > 1)
                    {
                        Response.Write("<SCRIPT LANGUAGE='JAVASCRIPT'>alert('Store type max charactor = 1.')</SCRIPT>");
                    }
                    else
                    {
                        objCon = objCon.State == ConnectionState.Open ? objCon : objDB.EstablishConnection();
                        // The WHERE clause uses the second data key, the branch code the row had
                        // when it was bound, so choosing a new branch changes the existing row
                        // rather than missing it. Each text value goes through
                        // MySqlHelper.EscapeString, so a quote typed by the user cannot end the
                        // SQL string literal.
                        objDB.sqlExecute("UPDATE ponta_mappingstore SET BranchCode='" + MySqlHelper.EscapeString(branchcode) + "'," +
                                                                    "StoreCode='" + MySqlHelper.EscapeString(storecode) + "', " +
                                                                    "StoreName='" + MySqlHelper.EscapeString(storename) + "', " +
                                                                    "StoreType='" + MySqlHelper.EscapeString(storetype) + "' " +
                                        "WHERE ProductLevelID=" + productlevelid + " AND BranchCode='" + MySqlHelper.EscapeString(Convert.ToString(gv_setting.DataKeys[row.RowIndex].Values[1])) + "';", objCon);
                        Response.Write("<SCRIPT LANGUAGE='JAVASCRIPT'>alert('Update data complete.')</SCRIPT>");
                        gv_setting.EditIndex = -1;
                        BindTable();
                    }
                }
                else
                {
                    Response.Write("<SCRIPT LANGUAGE='JAVASCRIPT'>alert('Please insert data.')</SCRIPT>");
                }
            }
        }
        catch (Exception)
        {
            // Any exception, such as a failed cast or a failed query, ends in this single alert,
            // and the row stays in edit mode.
            Response.Write("<SCRIPT LANGUAGE='JAVASCRIPT'>alert('Update data failed.')</SCRIPT>");
        }
    }
    /// <summary>
    /// Clears the edit index and rebinds from ViewState without querying; the cancel button's
    /// handler calls it.
    /// </summary>
    public void OnCancel()
    {
        gv_setting.EditIndex = -1;
        this.BindGrid();
    }
    protected void OnRowDeleting(object sender, GridViewDeleteEventArgs e)
    {
        // Only the exact value "Yes" deletes; any other value, including null when the field is
        // not posted, takes the cancel branch.
        string result = Request.Form["confirm_value_delete"];
        if (result == "Yes")
        {
            // Bound cells show an empty or null value as "&nbsp;", so this check requires a store
            // code, name and type, meaning there is a mapping to delete.
            if (!gv_setting.Rows[e.RowIndex].Cells[2].Text.Equals("&nbsp;") && !gv_setting.Rows[e.RowIndex].Cells[3].Text.Equals("&nbsp;") && !gv_setting.Rows[e.RowIndex].Cells[4].Text.Equals("&nbsp;"))
            {
                gv_setting.EditIndex = -1;
                string storecode = Server.HtmlDecode(gv_setting.Rows[e.RowIndex].Cells[2].Text);
                try
                {
                    objCon = objCon.State == ConnectionState.Open ? objCon : objDB.EstablishConnection();
                    // The delete matches on product level and the displayed store code, decoded from
                    // the HTML-encoded cell text.
                    objDB.sqlExecute("DELETE FROM ponta_mappingstore WHERE ProductLevelID=" + Convert.ToInt32(gv_setting.DataKeys[e.RowIndex].Values[0]) + " AND StoreCode='" + MySqlHelper.EscapeString(storecode) + "';", objCon);
                    Response.Write("<SCRIPT LANGUAGE='JAVASCRIPT'>alert('Delete complete.')</SCRIPT>");
                    BindTable();
                }
                catch(Exception)
                {
                    Response.Write("<SCRIPT LANGUAGE='JAVASCRIPT'>alert('Delete data failed.')</SCRIPT>");
                }
            }
            else
            {
                Response.Write("<SCRIPT LANGUAGE='JAVASCRIPT'>alert('Delete data failed.')</SCRIPT>");
                // Nothing was deleted, so the grid is left as it is.
                return;
            }
        }
        else
        {
            Response.Write("<SCRIPT LANGUAGE='JAVASCRIPT'>alert('You are canceled.')</SCRIPT>");
        }
    }
    /// <summary>
    /// Wired to the cancel control; it passes straight to OnCancel.
    /// </summary>
    protected void canclesetting_Click(object sender, EventArgs e)
    {
        OnCancel();
    }
    protected void Page_Unload(object sender, EventArgs e)
    {
        // Handlers reuse objCon while it is open, so the one connection a request opens is
        // closed here.
        objCon.Close();
    }
}
