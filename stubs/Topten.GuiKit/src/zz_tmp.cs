namespace Topten.GuiKit { public class View { public virtual bool TakeFocus(bool a) => false; } public class TextField : View { public static TextField FocusedField; } }
