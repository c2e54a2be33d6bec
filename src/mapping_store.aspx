<%@ Page Language="C#" AutoEventWireup="true" CodeFile="mapping_store.aspx.cs" Inherits="Setting_mapping_store" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Mapping store</title>
    <script type="text/javascript">
        function ConfirmDelete() {
            var input = document.createElement("INPUT");
            input.type = "hidden";
            input.name = "confirm_value_delete";
            input.value = confirm("Do you want to delete this mapping?") ? "Yes" : "No";
            document.forms[0].appendChild(input);
        }
    </script>
</head>
<body>
    <form id="form1" runat="server">
        <asp:GridView ID="gv_setting" runat="server" AutoGenerateColumns="false" DataKeyNames="ProductLevelID,BranchCode"
            OnRowCreated="OnRowCreated" OnRowEditing="OnRowEditing" OnRowDeleting="OnRowDeleting">
            <Columns>
                <asp:TemplateField HeaderText="Branch">
                    <ItemTemplate><%# Eval("BranchName") %></ItemTemplate>
                    <EditItemTemplate><asp:DropDownList ID="ddlbranchedit" runat="server" /></EditItemTemplate>
                </asp:TemplateField>
                <asp:BoundField DataField="ProductLevelName" HeaderText="Product Level" ReadOnly="true" />
                <asp:BoundField DataField="StoreCode" HeaderText="Store Code" />
                <asp:BoundField DataField="StoreName" HeaderText="Store Name" />
                <asp:BoundField DataField="StoreType" HeaderText="Store Type" />
                <asp:TemplateField>
                    <ItemTemplate><asp:LinkButton ID="editsetting" runat="server" Text="Edit" CommandName="Edit" /></ItemTemplate>
                    <EditItemTemplate>
                        <asp:LinkButton ID="updatesetting" runat="server" Text="Update" OnClick="OnUpdate" />
                        <asp:LinkButton ID="canclesetting" runat="server" Text="Cancel" OnClick="canclesetting_Click" />
                    </EditItemTemplate>
                </asp:TemplateField>
                <asp:TemplateField>
                    <ItemTemplate><asp:LinkButton ID="deletesetting" runat="server" Text="Delete" CommandName="Delete" OnClientClick="ConfirmDelete();" /></ItemTemplate>
                </asp:TemplateField>
            </Columns>
        </asp:GridView>
    </form>
</body>
</html>
