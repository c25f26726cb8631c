namespace WebApp;
interface
uses System, System.Web.UI;
type
  _Default = public partial class(System.Web.UI.Page)
  protected
    method Button1_Click(sender: Object; e: EventArgs);
  end;
implementation
method _Default.Button1_Click(sender: Object; e: EventArgs);
begin
end;
end.
