namespace Binarnik
{
    // Строка состояния до отрисовки: («name», оставшихся секунд, лимит в секундах, запущена ли сейчас, заблокирована ли).

    class OverlayRow
    {
        public string Name;
        public double Left, Limit;
        public bool Active, Blocked;

        public string Signature()
        {
            // Seconds are truncated to whole minutes: 61 s and 119 s both give 1.
            return Name + "|" + (int)(Left / 60) + "|" + (int)(Limit / 60) + "|" + Active + "|" + Blocked;
        }
    }
}
