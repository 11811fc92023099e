// Plays the engine's part for one scene holding SampleInfo and the ManagerStarter: about ten
// frames a second, and each line typed on standard input is one input event, until its end.
using System.Collections.Concurrent;
using System.Threading;
using ri.logboy;
using UnityEngine;

class Program {
    static void Main() {
        SampleInfo info = new SampleInfo();
        ManagerStarter starter = new ManagerStarter();
        starter.SendMessage("Start");

        BlockingCollection<string> lines = new BlockingCollection<string>();
        new Thread(() => {
            string typed;
            while ((typed = System.Console.ReadLine()) != null)
                lines.Add(typed);
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();

        while (!lines.IsCompleted) {
            starter.SendMessage("Update");
            string line;
            while (lines.TryTake(out line)) {
                // A line equal to a button's caption clicks it.
                GUILayout.clicked = line;
                info.SendMessage("OnGUI");
                GUILayout.clicked = null;
                Debug.Log(line);
            }
            Thread.Sleep(100);
        }
    }
}
