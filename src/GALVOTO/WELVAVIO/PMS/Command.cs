using System.Collections.Generic;
using System;
using System.Threading;

namespace GALVOTO.WELVAVIO.PMS
{
    /// <summary>
    /// Универсальный класс для хранения команд
    /// </summary>
    public class Command
    {
        /// <summary>
        /// Сообщение PMS, содержащее команду
        /// </summary>
        public EnhancedPmsMessage Message;

        /// <summary>
        /// Объект - источник сообщения
        /// </summary>
        public object Source;

        /// <summary>
        /// Время запроса
        /// </summary>
        public DateTime CreationTime;

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="s">Объект - источник сообщения</param>
        /// <param name="m">Сообщение PMS, содержащее команду</param>
        public Command(object s, EnhancedPmsMessage m)
        {
            Source = s;
            Message = m;
            // Local time, not UTC.
            CreationTime = DateTime.Now;
        }

        /// <summary>
        /// Флаг валидности команды
        /// </summary>
        public bool IsValid
        {
            get
            {
                // A command is valid only when field 0 holds a non-empty name.
                return Name != null;
            }
        }

        /// <summary>
        /// Имя команды
        /// </summary>
        public string Name
        {
            get
            {
                if (Message == null || Message.Fields == null || Message.Fields.Length == 0)
                    return null;
                if (Message.Fields[0] == null || Message.Fields[0].Length == 0)
                    return null;
                return Message.Fields[0];
            }
            // Grows Fields to exactly two entries when it is shorter, so Data can be set
            // afterwards. The old data is kept only when the array already had two entries.
            set
            {
                if (Message == null)
                    return;
                if (Message.Fields == null || Message.Fields.Length < 2)
                {
                    string odata = "";
                    if (Message.Fields != null && Message.Fields.Length > 1)
                        odata = Message.Fields[1];
                    Message.Fields = new string[2];
                    Message.Fields[1] = odata;
                }
                Message.Fields[0] = value;
            }
        }

        /// <summary>
        /// Данные к команде
        /// </summary>
        public string Data
        {
            get
            {
                if (Message == null || Message.Fields == null || Message.Fields.Length < 2)
                    return null;
                if (Message.Fields[1] == null || Message.Fields[1].Length == 0)
                    return null;
                return Message.Fields[1];
            }
            // Keeps the existing name when the Fields array is grown to two entries; setting Data
            // before any name leaves the name empty, so IsValid stays false.
            set
            {
                if (Message == null)
                    return;
                if (Message.Fields == null || Message.Fields.Length < 2)
                {
                    string name = "";
                    if (Message.Fields != null && Message.Fields.Length > 0)
                        name = Message.Fields[0];
                    Message.Fields = new string[2];
                    Message.Fields[0] = name;
                }
                Message.Fields[1] = value;
            }
        }
    }

    /// <summary>
    /// Универсальный класс для обработки очереди команд
    /// </summary>
    public class CommandQueue
    {
        /// <summary>
        /// Access is locked on the queue; the event only wakes a waiting Dequeue.
        /// </summary>
        private Queue<Command> queue;
        private AutoResetEvent evnt;
        private bool running;

        /// <summary>
        /// Событие процедуры вставки команды в очередь
        /// </summary>
        public EnqueueDelegate EnqEvent;

        /// <summary>
        /// Конструктор
        /// </summary>
        public CommandQueue()
        {
            queue = new Queue<Command>();
            evnt = new AutoResetEvent(false);
            running = true;
        }

        /// <summary>
        /// Остановка обработки очереди
        /// </summary>
        public void Stop()
        {
            // Set wakes a blocked Dequeue at once, so it returns null instead of waiting out its
            // one-second poll.
            running = false;
            evnt.Set();
        }

        /// <summary>
        /// Процедура вставки команды в очередь
        /// </summary>
        /// <param name="cmd">Команда</param>
        public void Enqueue(Command cmd)
        {
            lock (queue)
            {
                queue.Enqueue(cmd);
                evnt.Set();
                // EnqEvent runs inside the lock, so a handler that blocks holds up all producers.
                if (EnqEvent != null)
                    EnqEvent(this, cmd);
            }
        }

        /// <summary>
        /// Процедура выборки следующей команды
        /// </summary>
        /// <returns>Следующая команда или null, если остановка работы формы</returns>
        public Command Dequeue()
        {
            while (running)
            {
                // The one-second timeout makes the loop re-check running even if a wake-up is
                // missed.
                if (queue.Count > 0 || evnt.WaitOne(1000, false))
                {
                    if (!running)
                        break;
                    if (queue.Count > 0)
                    {
                        Command cmd;
                        lock (queue)
                        {
                            cmd = queue.Dequeue();
                        }
                        return cmd;
                    }
                }
            }
            return null;
        }
    }
}
