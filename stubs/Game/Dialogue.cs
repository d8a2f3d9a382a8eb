// Stand-in for NodeCanvas dialogue trees and the game's dialogue panel: a tree runs its nodes
// (a line or a choice menu), requests choices and subtitles synchronously, and the panel shows
// them and answers with the player's choice.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using NodeCanvas.DialogueTrees;

namespace NodeCanvas.DialogueTrees
{
    public interface IDialogueActor
    {
        string name { get; }
        Transform transform { get; }
        string actorRefKey { get; }
    }

    public interface IStatement
    {
        string text { get; }
        string meta { get; }
    }

    public sealed class Statement : IStatement
    {
        public string text { get; set; }
        public string meta { get; set; }
        public Statement(string text, string meta = "") { this.text = text; this.meta = meta; }
    }

    public sealed class MultipleChoiceRequestInfo
    {
        public IDialogueActor actor;
        public Dictionary<IStatement, int> options;
        public float availableTime;
        public bool showLastStatement;
        public Action<int> SelectOption;
        public MultipleChoiceRequestInfo(IDialogueActor actor, Dictionary<IStatement, int> options, float availableTime, bool showLastStatement, Action<int> callback)
        { this.actor = actor; this.options = options; this.availableTime = availableTime; this.showLastStatement = showLastStatement; SelectOption = callback; }
        public MultipleChoiceRequestInfo(IDialogueActor actor, Dictionary<IStatement, int> options, float availableTime, Action<int> callback)
            : this(actor, options, availableTime, false, callback) { }
    }

    public sealed class SubtitlesRequestInfo
    {
        public IDialogueActor actor;
        public IStatement statement;
        public Action Continue;
        public SubtitlesRequestInfo(IDialogueActor actor, IStatement statement, Action callback) { this.actor = actor; this.statement = statement; Continue = callback; }
    }

    public sealed class ActorParameter
    {
        public string name;
        public IDialogueActor actor;
    }

    /// <summary>A node of the tree: a line said by the tree's first actor, or a choice menu; each
    /// leads on to another node by index (-1 ends the dialogue).</summary>
    public sealed class DTNode
    {
        public IStatement Say;
        public int Next = -1;
        public List<KeyValuePair<IStatement, int>> Choices;

        internal void Execute(DialogueTree tree)
        {
            // Every node speaks as the tree's first actor parameter, or as no actor when there is
            // none; in NodeCanvas, each node names its own actor instead.
            IDialogueActor actor = tree.actorParameters.Count > 0 ? tree.actorParameters[0].actor : null;
            if (Choices == null) { tree.RequestSubtitles(new SubtitlesRequestInfo(actor, Say, () => tree.Continue(Next))); return; }
            var options = new Dictionary<IStatement, int>();
            for (int i = 0; i < Choices.Count; i++) options.Add(Choices[i].Key, i);
            tree.RequestMultipleChoices(new MultipleChoiceRequestInfo(actor, options, 0f, choice => tree.Continue(Choices[choice].Value)));
        }
    }

    public class DialogueTree : UnityEngine.Object
    {
        public static event Action<DialogueTree> OnDialogueStarted, OnDialogueFinished;
        public static event Action<MultipleChoiceRequestInfo> OnMultipleChoiceRequest;
        public static event Action<SubtitlesRequestInfo> OnSubtitlesRequest;
        public readonly List<ActorParameter> actorParameters = new List<ActorParameter>();
        public readonly List<DTNode> allNodes = new List<DTNode>();
        public Component agent;
        public bool isRunning { get; private set; }
        private DTNode currentNode;

        public IDialogueActor GetActorReferenceByName(string paramName) => actorParameters.FirstOrDefault(p => p.name == paramName)?.actor;

        public void StartGraph(Component graphAgent)
        {
            agent = graphAgent; isRunning = true;
            OnDialogueStarted?.Invoke(this);
            Continue(0);
        }
        /// <summary>
        /// The index picks a node of allNodes, and an index out of range stops the tree.
        /// NodeCanvas's Continue instead takes the index of one of the current node's outgoing
        /// connections.
        /// </summary>
        internal void Continue(int index)
        {
            if (!isRunning) return;
            if (index < 0 || index >= allNodes.Count) { Stop(); return; }
            currentNode = allNodes[index];
            currentNode.Execute(this);
        }
        public void Stop()
        {
            if (!isRunning) return;
            isRunning = false; currentNode = null;
            OnDialogueFinished?.Invoke(this);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RequestMultipleChoices(MultipleChoiceRequestInfo info) => OnMultipleChoiceRequest?.Invoke(info);
        public void RequestSubtitles(SubtitlesRequestInfo info) => OnSubtitlesRequest?.Invoke(info);
    }

    public class DialogueTreeController : MonoBehaviour, IDialogueActor
    {
        public DialogueTree graph;
        public string actorRefKey { get; set; } = "";

        public void StartDialogue(Character instigator)
        {
            if (graph is DialogueTreeExt ext) ext.Instigator = instigator;
            graph.StartGraph(this);
        }
    }
}

public class DialogueTreeExt : DialogueTree
{
    public List<Character> ActorCharacters = new List<Character>();
    public Character Instigator;
}

public class SimpleDialoguePanel : MonoBehaviour
{
    private List<DialogueTreeExt> m_activeDialogue = new List<DialogueTreeExt>();
    protected List<DialogueTreeExt> Active => m_activeDialogue;
}

public class DialoguePanel : SimpleDialoguePanel
{
    MultipleChoiceRequestInfo choices;
    IStatement[] shown = new IStatement[0];

    void Awake()
    {
        DialogueTree.OnDialogueStarted += Started;
        DialogueTree.OnDialogueFinished += Finished;
        DialogueTree.OnMultipleChoiceRequest += OnMultipleChoiceRequest;
        DialogueTree.OnSubtitlesRequest += OnSubtitlesRequest;
    }
    void OnDestroy()
    {
        DialogueTree.OnDialogueStarted -= Started;
        DialogueTree.OnDialogueFinished -= Finished;
        DialogueTree.OnMultipleChoiceRequest -= OnMultipleChoiceRequest;
        DialogueTree.OnSubtitlesRequest -= OnSubtitlesRequest;
    }
    void Started(DialogueTree tree) { if (tree is DialogueTreeExt ext) Active.Add(ext); }
    void Finished(DialogueTree tree) { if (tree is DialogueTreeExt ext) Active.Remove(ext); choices = null; Debug.Log("[Dialogue] (ends)"); }

    /// <summary>Shows the menu, numbered from 1.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMultipleChoiceRequest(MultipleChoiceRequestInfo info)
    {
        choices = info;
        shown = info.options.Keys.ToArray();
        for (int i = 0; i < shown.Length; i++) Debug.Log("[Dialogue] " + (i + 1) + ". " + shown[i].text);
    }
    public void OnSubtitlesRequest(SubtitlesRequestInfo info)
    {
        Debug.Log("[Dialogue] " + (info.actor != null ? info.actor.name : "") + ": " + info.statement.text);
        info.Continue?.Invoke();
    }

    /// <summary>The player picks the n-th line of the menu shown.</summary>
    public bool SelectChoice(int number)
    {
        if (choices == null || number < 1 || number > shown.Length) return false;
        MultipleChoiceRequestInfo picked = choices; choices = null;
        picked.SelectOption(picked.options[shown[number - 1]]);
        return true;
    }
}
