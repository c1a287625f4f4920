namespace ExcelMergePlugin
{
    public enum ReminderAlertMode { Popup, Color }
}
