// The code editors that CodeEditor and DiffCodeEditor host (npm monaco-editor, served at /monaco).
// The components call manacoEditors.editor.* and manacoEditors.diffEditor.* with their element id.
(function () {
    const ready = new Promise(resolve => {
        require.config({ paths: { vs: new URL('monaco/vs', document.baseURI).href } });
        require(['vs/editor/editor.main'], () => resolve(window.monaco));
    });
    const editors = {};
    const diffEditors = {};
    const properties = {};
    // Cosmos DB SQL is shown with the SQL highlighting.
    const language = name => name === 'cosmosdb' ? 'sql' : name;
    const theme = darkMode => darkMode ? 'vs-dark' : 'vs';

    ready.then(monaco => monaco.languages.registerCompletionItemProvider('sql', {
        provideCompletionItems: (model, position) => {
            const id = Object.keys(editors).find(key => editors[key].getModel() === model);
            const word = model.getWordUntilPosition(position);
            const range = { startLineNumber: position.lineNumber, endLineNumber: position.lineNumber, startColumn: word.startColumn, endColumn: word.endColumn };
            return { suggestions: (properties[id] || []).map(p => ({ label: String(p), kind: monaco.languages.CompletionItemKind.Property, insertText: String(p), range })) };
        }
    }));

    window.manacoEditors = {
        editor: {
            SetupMonacoEditor: async (id, lang, dotNetRef, darkMode) => {
                const monaco = await ready;
                const editor = monaco.editor.create(document.getElementById(id), { language: language(lang), theme: theme(darkMode), automaticLayout: true, minimap: { enabled: false } });
                editors[id] = editor;
                const send = (name, args) => dotNetRef.invokeMethodAsync('EventCallback', name, args);
                editor.addCommand(monaco.KeyCode.F5, () => send('Keystroke', 'F5'));
                editor.addCommand(monaco.KeyCode.F8, () => send('Keystroke', 'F8'));
                editor.onDidChangeModelContent(() => send('ContentChanged', editor.getValue()));
                editor.onDidChangeCursorSelection(() => send('SelectionChanged', editor.getModel().getValueInRange(editor.getSelection())));
            },
            SetEditorValue: async (id, value) => { await ready; editors[id]?.setValue(value); },
            GetEditorValue: async id => { await ready; return editors[id]?.getValue() ?? ''; },
            GetEditorSelectedValue: async id => { await ready; const e = editors[id]; return e ? e.getModel().getValueInRange(e.getSelection()) : ''; },
            InsertAtCursor: async (id, value) => {
                await ready;
                const editor = editors[id];
                editor?.executeEdits('smart-tag', [{ range: editor.getSelection(), text: value, forceMoveMarkers: true }]);
                editor?.focus();
            },
            RefreshLayout: async id => { await ready; editors[id]?.layout(); },
            ApplyTheme: async darkMode => (await ready).editor.setTheme(theme(darkMode)),
            SetIntellisenseProperties: (id, list) => { properties[id] = list; }
        },
        diffEditor: {
            SetupMonacoDiffEditor: async (id, lang, original, modified, darkMode) => {
                const monaco = await ready;
                diffEditors[id] = monaco.editor.createDiffEditor(document.getElementById(id), { theme: theme(darkMode), automaticLayout: true, readOnly: true });
                window.manacoEditors.diffEditor.SetDiffEditorValues(id, original, modified, lang);
            },
            SetDiffEditorValues: async (id, original, modified, lang) => {
                const monaco = await ready;
                diffEditors[id]?.setModel({ original: monaco.editor.createModel(original, language(lang)), modified: monaco.editor.createModel(modified, language(lang)) });
            },
            RefreshLayout: async id => { await ready; diffEditors[id]?.layout(); }
        }
    };
})();
