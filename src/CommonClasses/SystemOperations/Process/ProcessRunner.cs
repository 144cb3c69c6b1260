using Serilog;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using System.Threading.Tasks;

namespace CommonClasses.SystemOperations.Process
{
    /// <summary>
    /// Клас - обвязка запуска процесса (Скрытие зозданного консольного окна)
    /// </summary>
    internal class ProcessRunner
    {
        /// <summary>
        /// Источник - завершение задачи родительской функции для ожидания события завершения процесса
        /// </summary>
        TaskCompletionSource<int> eventHandled;
        /// <summary>
        /// Код возврата
        /// </summary>
        int ExitCode;

        /// <summary>
        /// Запуск процесса и ожидание его завершения
        /// </summary>
        /// <param name="fileName">Имя запускаемого файла процесса</param>
        /// <param name="cmdParams">Параметры запуска (если есть)</param>
        /// <returns>Код возврата запуска</returns>
        public async Task<int> StartProcess(string fileName, string cmdParams = null, bool asAdmin = false)
        {
            // Each call replaces eventHandled, so one instance must not run two processes at once,
            // or the earlier wait never completes.
            Log.Information("Starting Process: " + fileName + (string.IsNullOrWhiteSpace(cmdParams) ? "" : " " + cmdParams));
            //Код возврата выставляем по умолчанию - ошибка
            int exitCode = -1;

            //Инициализируем источник завершения нашей задачи пока - без завершения
            eventHandled = new TaskCompletionSource<int>();
            {
                //Создаём новый процесс и сразу конфигурируем запуск
                using System.Diagnostics.Process runProcess = new System.Diagnostics.Process();

                //расширения файла процесса  
                string extension = string.Empty;
                // The catch marks a path GetExtension cannot parse as "ServiceCommand", so it
                // never matches ".msi" and is run directly.
                try 
                { 
                    extension = Path.GetExtension(fileName); 
                } 
                catch (Exception) 
                { 
                    extension = "ServiceCommand"; 
                }

                //Если установка через MSI пакет 
                if (!string.IsNullOrEmpty(extension) && extension.Equals(".msi", StringComparison.OrdinalIgnoreCase))
                {
                    // MSI packages are installed through msiexec /i with the quoted path;
                    // cmdParams are not passed in this branch.
                    runProcess.StartInfo = new ProcessStartInfo 
                    { 
                        FileName = "msiexec.exe",
                        Arguments = "/i \"" + fileName + "\""
                    };
                }
                else
                {
                    //Определяем команду и аргументы для запуска процесса
                    runProcess.StartInfo = new ProcessStartInfo
                    {
                        // Полный пусть к исполняемому файлу
                        FileName = fileName,
                        // Аргументы командной строки
                        Arguments = (string.IsNullOrWhiteSpace(cmdParams) ? "" : " " + cmdParams)??""
                    };
                }
                
                if (asAdmin)
                {
                    /*  Выводим процесс в новое окно с запросом на выполнение как Администратор
                        В этом режиме нельзя перенаправить вывод запущенного процесса                 */

                    runProcess.StartInfo.Verb = "runas";
                    // The runas verb needs UseShellExecute, but regsvr32 runs without the shell
                    // and with no window, so for regsvr32 the verb has no effect.
                    runProcess.StartInfo.UseShellExecute = (fileName.Contains("regsvr32")) ? false : true;
                    runProcess.StartInfo.CreateNoWindow = (fileName.Contains("regsvr32")) ? true : false;
                }
                else
                {
                    //не запускаем консольное окно, для скрытия процесса
                    runProcess.StartInfo.UseShellExecute = false;
                    // Output can be redirected only when UseShellExecute is false, so the
                    // non-admin branch can log the child's console output.
                    runProcess.StartInfo.CreateNoWindow = true;

                    //Для чтения вывода отладки и потоков ошибка в консоли
                    runProcess.StartInfo.RedirectStandardOutput = true;
                    runProcess.StartInfo.RedirectStandardError = true;
                    //Логируем
                    runProcess.OutputDataReceived += new DataReceivedEventHandler(Process_DataReceived);
                    runProcess.ErrorDataReceived += new DataReceivedEventHandler(Process_Error);
                }

                //Генерируем событие остановки для работы обработчика
                runProcess.EnableRaisingEvents = true;
                // Exited fires only because EnableRaisingEvents is set above; the handler
                // completes eventHandled with the exit code.
                runProcess.Exited += new EventHandler(Process_Exited);

                try
                {
                    //Запускаем процесс
                    runProcess.Start();
                    // BeginOutputReadLine and BeginErrorReadLine throw unless output was
                    // redirected, which happens only in the non-admin branch.
                    if (!asAdmin)
                    {
                        runProcess.BeginOutputReadLine();
                        runProcess.BeginErrorReadLine();
                    }
                    //Дожидаемся завершения процесса после вызова обработчика Exited
                    exitCode = await eventHandled.Task;
                }
                catch (ArgumentNullException ane)
                { Log.Fatal(ane.Message ?? ""); }
                catch (ArgumentException ae)
                { Log.Fatal(ae.Message ?? ""); }
                catch (InvalidOperationException ioe)
                { Log.Fatal(ioe.Message ?? ""); }
                catch (Win32Exception w32e)
                { Log.Fatal(w32e.Message ?? ""); }
                catch (Exception e)
                { Log.Fatal(e.Message??""); }
            }
            // Stays -1 when Start or the wait throws; each exception is only logged and never
            // rethrown.
            return exitCode;
        }

        /// <summary>
        /// Обработчик данных выходящих из потока вывода процесса
        /// </summary>
        /// <param name="sender">Объект вызова</param>
        /// <param name="e">Обрабатываемые данные</param>
        void Process_DataReceived(object sender, DataReceivedEventArgs e)
        {
            //Просто логируем данные с потока вывода
            Log.Information(e.Data??"");
        }

        /// <summary>
        /// Обработчик данных выходящих из потока ошибок процесса
        /// </summary>
        /// <param name="sender">Объект вызова</param>
        /// <param name="e">Обрабатываемые данные</param>
        void Process_Error(object sender, DataReceivedEventArgs e)
        {
            //Просто логируем данные с потока ошибок
            Log.Error(e.Data ?? "");
        }

        /// <summary>
        /// Обработчик события завершения процесса
        /// </summary>
        /// <param name="sender">Объект закрывающего процесса</param>
        /// <param name="e"></param>
        void Process_Exited(object sender, EventArgs e)
        {
            // Runs on a thread-pool thread; TrySetResult tolerates the event firing more than
            // once.
            System.Diagnostics.Process p = (System.Diagnostics.Process)sender;
            Log.Information($"Install package exited with code {p.ExitCode}");
            //Выставляем в источнике уже значение завершения нашего ожидаемого процесса
            eventHandled.TrySetResult(p.ExitCode);
        }
    }
}
