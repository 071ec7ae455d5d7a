<%@ Page Language="C#" AutoEventWireup="false" Inherits="RalbeTo.Forums.Installation.index" %>
<!DOCTYPE html PUBLIC "-//W3C//DTD XHTML 1.0 Transitional//EN" "http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd">
<html xmlns="http://www.w3.org/1999/xhtml">
<head>
	<title>RalbeTo Forums Installation</title>
	<style type="text/css">
		body { font-family: Verdana, Arial, sans-serif; font-size: 13px; background: #eef1f5; color: #222; }
		.wizard { width: 640px; margin: 30px auto; background: #fff; border: 1px solid #9aa7b8; padding: 0 20px 20px 20px; }
		h1 { font-size: 18px; background: #3a5a80; color: #fff; margin: 0 -20px 15px -20px; padding: 10px 20px; }
		h2 { font-size: 15px; color: #3a5a80; }
		.field { margin: 8px 0; }
		.field label, .field .name { display: inline-block; width: 170px; vertical-align: top; }
		.licence { height: 200px; overflow: auto; border: 1px solid #ccc; padding: 8px; background: #fafafa; }
		.error { display: block; color: #b00; border: 1px solid #b00; background: #fee; padding: 6px; margin: 8px 0; }
		.buttons { margin-top: 20px; text-align: right; }
		.config { font-family: monospace; background: #f4f4f4; padding: 4px; }
	</style>
</head>
<body>
	<form id="installForm" method="post" runat="server">
		<div class="wizard">
			<h1>RalbeTo Forums Installation</h1>

			<asp:Panel ID="welcomePanel" runat="server">
				<h2>Welcome</h2>
				<p>This wizard installs RalbeTo Forums. It will ask you to accept the licence agreement, to connect to a
				Microsoft SQL Server, to choose the database to install into and to give the licence key and the root
				and guest users. It then creates the tables and the default data.</p>
				<p>Click <b>Next</b> to begin.</p>
			</asp:Panel>

			<asp:Panel ID="licensePanel" runat="server">
				<h2>Licence agreement</h2>
				<div class="licence">
					<p>RalbeTo Forums licence agreement</p>
					<p>1. The software is licensed, not sold. You may install and use it on the web sites covered by
					your licence key, and only while that key is valid.</p>
					<p>2. You may not rent, resell or redistribute the software, nor remove or get around its licence
					check.</p>
					<p>3. The software is provided "as is", without warranty of any kind. The authors are not liable
					for any damage or loss of data arising from its use.</p>
					<p>4. This agreement ends if you break any of its terms; you must then remove the software.</p>
				</div>
				<div class="field">
					<asp:CheckBox ID="agreeCheckBox" runat="server" Text="I agree to the terms of the licence agreement" />
				</div>
				<asp:CustomValidator ID="agreeValidator" runat="server" EnableClientScript="false" Display="None" />
				<asp:Label ID="mustAgreeToLicenseLbl" runat="server" CssClass="error" Visible="false">You must agree to the licence agreement to continue.</asp:Label>
			</asp:Panel>

			<asp:Panel ID="dbConnectionPanel" runat="server">
				<h2>SQL Server connection</h2>
				<div class="field">
					<label for="dbConnectionServerCtrl">SQL Server:</label>
					<asp:TextBox ID="dbConnectionServerCtrl" runat="server" Columns="30" />
				</div>
				<div class="field">
					<span class="name">Authentication:</span>
					<asp:RadioButtonList ID="dbConnectionTypeCtrl" runat="server" RepeatLayout="Flow">
						<asp:ListItem Value="Win" Text="Windows Authentication" />
						<asp:ListItem Value="Sql" Text="SQL Authentication" Selected="True" />
					</asp:RadioButtonList>
				</div>
				<div class="field">
					<label for="sqlUsernameCtrl">SQL username:</label>
					<asp:TextBox ID="sqlUsernameCtrl" runat="server" Columns="30" />
				</div>
				<div class="field">
					<label for="sqlPasswordCtrl">SQL password:</label>
					<asp:TextBox ID="sqlPasswordCtrl" runat="server" Columns="30" />
				</div>
				<asp:CustomValidator ID="connectionValidator" runat="server" EnableClientScript="false" Display="None" />
				<asp:Label ID="connectionErrorLbl" runat="server" CssClass="error" Visible="false" EnableViewState="false"><asp:Literal ID="connectionErrorTextLiteral" runat="server" /></asp:Label>
			</asp:Panel>

			<asp:Panel ID="dbOptionsPanel" runat="server">
				<h2>Database</h2>
				<div class="field">
					<label for="dbDatabaseCtrl">Database:</label>
					<asp:DropDownList ID="dbDatabaseCtrl" runat="server" />
				</div>
				<div class="field">
					<label for="tablePrefixCtrl">Table name prefix:</label>
					<asp:TextBox ID="tablePrefixCtrl" runat="server" Columns="10" /> (optional)
				</div>
				<asp:CustomValidator ID="dbOptionsValidator" runat="server" EnableClientScript="false" Display="None" />
				<asp:Label ID="dbOptionsErrorLbl" runat="server" CssClass="error" Visible="false" EnableViewState="false"><asp:Literal ID="dbOptionsErrorTextLiteral" runat="server" /></asp:Label>
			</asp:Panel>

			<asp:Panel ID="optionsPanel" runat="server">
				<h2>Options</h2>
				<div class="field">
					<label for="licenseKeyCtrl">Licence key:</label>
					<asp:TextBox ID="licenseKeyCtrl" runat="server" Columns="40" />
					<asp:LinkButton ID="getDemoKeyBtn" runat="server" CausesValidation="false" Text="Get a demo key" />
				</div>
				<div class="field">
					<label for="rootUsernameCtrl">Root username:</label>
					<asp:TextBox ID="rootUsernameCtrl" runat="server" Columns="30" />
				</div>
				<div class="field">
					<label for="rootPasswordCtrl">Root password:</label>
					<asp:TextBox ID="rootPasswordCtrl" runat="server" Columns="30" />
				</div>
				<div class="field">
					<label for="rootEmailCtrl">Root email:</label>
					<asp:TextBox ID="rootEmailCtrl" runat="server" Columns="30" />
				</div>
				<div class="field">
					<label for="guestUsernameCtrl">Guest username:</label>
					<asp:TextBox ID="guestUsernameCtrl" runat="server" Columns="30" Text="Guest" />
				</div>
				<div class="field">
					<asp:CheckBox ID="installBannedWords" runat="server" Text="Install the default banned words" Checked="True" />
				</div>
				<asp:CustomValidator ID="optionsValidator" runat="server" EnableClientScript="false" Display="None" />
				<asp:Label ID="optionsErrorLbl" runat="server" CssClass="error" Visible="false" EnableViewState="false"><asp:Literal ID="optionsErrorTextLiteral" runat="server" /></asp:Label>
			</asp:Panel>

			<asp:Panel ID="confirmInstallationPanel" runat="server">
				<h2>Confirm</h2>
				<p>RalbeTo Forums will be installed with these settings. Click <b>Next</b> to install.</p>
				<div class="field"><span class="name">SQL Server:</span> <asp:Label ID="dbServerLbl" runat="server" /></div>
				<div class="field"><span class="name">Authentication:</span> <asp:Label ID="dbAuthenticationLbl" runat="server" /></div>
				<div class="field"><span class="name">Database:</span> <asp:Label ID="dbDatabaseLbl" runat="server" /></div>
				<div class="field"><span class="name">Table name prefix:</span> <asp:Label ID="dbTablePrefixLbl" runat="server" /></div>
				<div class="field"><span class="name">Licence key:</span> <asp:Label ID="licenseKeyLbl" runat="server" /></div>
				<div class="field"><span class="name">Root username:</span> <asp:Label ID="rootUsernameLbl" runat="server" /></div>
				<div class="field"><span class="name">Root password:</span> <asp:Label ID="rootPasswordLbl" runat="server" /></div>
				<div class="field"><span class="name">Root email:</span> <asp:Label ID="rootEmailLbl" runat="server" /></div>
				<div class="field"><span class="name">Guest username:</span> <asp:Label ID="guestUsernameLbl" runat="server" /></div>
				<div class="field"><span class="name">Default banned words:</span> <asp:Label ID="installBannedWordsLbl" runat="server" /></div>
			</asp:Panel>

			<asp:Panel ID="completedPanel" runat="server">
				<h2>Installation completed</h2>
				<p>RalbeTo Forums has been installed. To finish, add these keys to the appSettings section of the
				web.config file<asp:Label ID="finalWebConfigFileLocationLbl" runat="server" />:</p>
				<p class="config">&lt;add key="DB:RalbeTo.Forums" <asp:Label ID="finalConnectionStringLbl" runat="server" /> /&gt;</p>
				<asp:Panel ID="finalDBTableKeyPanel" runat="server" Visible="false">
					<p class="config">&lt;add key="DBTableNameFormat:RalbeTo.Forums" <asp:Label ID="finalDBTableKeyLbl" runat="server" /> /&gt;</p>
				</asp:Panel>
				<p>Then sign in to the <asp:HyperLink ID="controlPanelLink" runat="server" Text="control panel" /> as the root user.</p>
			</asp:Panel>

			<asp:Panel ID="errorPanel" runat="server">
				<h2>Installation failed</h2>
				<p>The installation could not be completed:</p>
				<asp:Label ID="installationErrorLbl" runat="server" CssClass="error" Visible="false" EnableViewState="false"><asp:Literal ID="installationErrorTextLiteral" runat="server" /></asp:Label>
				<p>Click <b>Previous</b> to go back and try again.</p>
			</asp:Panel>

			<div class="buttons">
				<asp:Button ID="previousBtn" runat="server" Text="&lt; Previous" CausesValidation="false" />
				<asp:Button ID="nextBtn" runat="server" Text="Next &gt;" />
			</div>
		</div>
	</form>
</body>
</html>
