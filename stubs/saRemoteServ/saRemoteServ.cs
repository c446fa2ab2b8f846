// Замена COM-компонента saRemoteServ (администрирование удаленных серверов), которого здесь нет:
// простая заглушка, которая ничего не перезагружает и отвечает на Ping для любого хоста.
namespace saRemoteServ
{
    public interface saRS
    {
        string Host { get; set; }
        string User { get; set; }
        string Password { get; set; }
        int IntervalWait { get; set; }
        void Reboot();
        bool Ping();
    }

    public class saRSClass : saRS
    {
        public string Host { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
        public int IntervalWait { get; set; }

        // Перезагрузка не выполняется
        public void Reboot() { }

        // Сервер всегда доступен
        public bool Ping() { return true; }
    }
}
