using System;

namespace Binarnik
{
    // Перевод часов вперёд не должен сбрасывать дневной лимит. Виртуальное «сейчас»
    // двигается только на реально прошедшие секунды. Системное время принимаем,
    // если расхождение невелико или компьютер только что вышел из спящего режима.
    internal class ClockGuard
    {
        private DateTime virt = DateTime.MinValue;
        private bool resumed = true;   // true → принять системное время
        private bool jumpLogged;

        // Выход из спящего режима: время во сне прошло по-настоящему, принимаем системные часы.
        public void OnResume() { resumed = true; }

        // Виртуальное «сейчас» для лимита: сдвигается на прошедшие секунды,
        // а к системному времени подтягивается, только если скачок не больше 5 минут.
        public DateTime NowUtc(double elapsedSec, Action<string> log)
        {
            DateTime now = DateTime.UtcNow;
            // The first call has no baseline, so system time is taken as it stands.
            if (virt == DateTime.MinValue)
            {
                virt = now;
                return virt;
            }
            // Only real elapsed seconds move the virtual clock. Negative input is clamped to zero,
            // so it never runs backwards.
            virt = virt.AddSeconds(Math.Max(0, elapsedSec));
            double gap = (now - virt).TotalSeconds;
            // Within 300 s of system time, or right after resume, adopt system time. A clock set 3
            // hours ahead leaves virt where it was, so the day and its spent time stay the same.
            if (resumed || gap <= 300)
            {
                resumed = false;
                jumpLogged = false;
                virt = now;
            }
            else if (!jumpLogged)
            {
                // Logged once per jump. Returning within 300 s or resuming re-arms the message.
                jumpLogged = true;
                log("похоже на перевод часов вперёд — лимит на сегодня не сбрасываю");
            }
            return virt;
        }
    }
}
