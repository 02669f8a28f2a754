using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace SyveZa.Services;

using NSPath = System.IO.Path;

/// <summary>
/// What one probe of a data folder found.
/// </summary>
public enum DataDirNewState
{
    /// <summary>Nothing at the path.</summary>
    None,

    /// <summary>There is something to read there.</summary>
    Data,

    /// <summary>The path is there but the folder cannot be listed.</summary>
    Unreadable,
}

/// <summary>
/// Everything <see cref="DataDirSlot"/> touches of the file system, so its rename-then-pick can be
/// driven by a fake in tests. <see cref="RealDataDirFs"/> is the production implementation.
/// </summary>
public interface IDataDirFs
{
    /// <summary>Whether a directory is there at an already built path.</summary>
    bool Exists(string path);

    /// <summary>What is at an already built path.</summary>
    DataDirNewState Probe(string path);

    /// <summary>Renames one directory to another.</summary>
    void Move(string from, string to);

    /// <summary>Deletes an empty directory.</summary>
    void DeleteEmpty(string path);

    /// <summary>Waits between rename attempts.</summary>
    void Sleep(int ms);
}

/// <summary>
/// Production file system, with no retry or waiting of its own.
/// </summary>
public sealed class RealDataDirFs : IDataDirFs
{
    public bool Exists(string path) => Directory.Exists(path);

    public DataDirNewState Probe(string path)
    {
        // A missing folder is None, not Unreadable.
        if (!Directory.Exists(path)) return DataDirNewState.None;
        try
        {
            // An existing but empty folder also counts as None, so it does not stop the rename.
            // RenameThenPick deletes it before the move.
            return Directory.EnumerateFileSystemEntries(path).Any() ? DataDirNewState.Data : DataDirNewState.None;
        }
        catch (Exception)
        {
            // A listing failure is not treated as data. Pick then falls back to the old folder if
            // that exists, and ShouldMove refuses to rename.
            return DataDirNewState.Unreadable;
        }
    }

    public void Move(string from, string to) => Directory.Move(from, to);

    /// <summary>
    /// This is non-recursive, so a folder that is not empty makes it throw instead of losing files.
    /// </summary>
    public void DeleteEmpty(string path) => Directory.Delete(path);

    public void Sleep(int ms) => Thread.Sleep(ms);
}

/// <summary>
/// The folder the client keeps its state in, and the move of that folder from its old name to its
/// new one.
/// </summary>
public sealed class DataDirSlot
{
    private const string NotePrefix = "app: data dir ";

    private readonly string _root;
    private readonly string _newName;
    private readonly string _oldName;
    private readonly IDataDirFs _fs;
    private readonly IReadOnlyList<int> _retryDelaysMs;
    /// <summary>
    /// Volatile so the lock-free fast path in Get sees a fully built path. It is published after
    /// _name under _gate.
    /// </summary>
    private volatile string? _dir;
    private readonly object _gate = new();
    private string _name = string.Empty;

    /// <summary>
    /// What <see cref="Settle"/> found, prefixed for the log; empty when there is nothing to
    /// report. Never holds a path.
    /// </summary>
    public string Note { get; private set; } = string.Empty;

    public DataDirSlot(string root, string newName, string oldName, IDataDirFs fs)
    {
        _root = root;
        _newName = newName;
        _oldName = oldName;
        _fs = fs;
        // With [50, 150] a rename is tried at most three times.
        _retryDelaysMs = ProductionRetryDelaysMs;
    }

    /// <summary>Test constructor. Production always uses <see cref="ProductionRetryDelaysMs"/>.</summary>
    public DataDirSlot(string root, string newName, string oldName, IDataDirFs fs,
        IReadOnlyList<int> retryDelaysMs)
    {
        _root = root;
        _newName = newName;
        _oldName = oldName;
        _fs = fs;
        _retryDelaysMs = retryDelaysMs;
    }

    /// <summary>
    /// Which folder a read has to use: the new one when it holds data, else the old one when that
    /// still exists, else the new one.
    /// </summary>
    public static DataDirSide Pick(DataDirNewState newState, bool oldExists)
        => newState switch
        {
            DataDirNewState.Data => DataDirSide.New,
            _ => oldExists ? DataDirSide.Old : DataDirSide.New,
        };

    /// <summary>
    /// The folder to read from, decided once at the first read and kept for the rest of the run.
    /// With nothing at either path this is the new one.
    /// </summary>
    public string Get()
    {
        // Fast path once the choice is latched. The check is repeated under the lock.
        var dir = _dir;
        if (dir is not null) return dir;
        lock (_gate)
        {
            dir = _dir;
            if (dir is null)
            {
                // With no root nothing is probed and the new name is used as it stands.
                var newState = _root.Length == 0
                    ? DataDirNewState.None
                    : _fs.Probe(NSPath.Combine(_root, _newName));
                var side = _root.Length == 0
                    ? DataDirSide.New
                    : Pick(newState, _fs.Exists(NSPath.Combine(_root, _oldName)));
                _name = side == DataDirSide.Old ? _oldName : _newName;
                dir = NSPath.Combine(_root, _name);
                _dir = dir;
            }
        }

        return dir;
    }

    /// <summary>
    /// The folder name the latch settled on.
    /// </summary>
    public string Name
    {
        // _name is written before the volatile _dir, so once Get returns, _name is the settled
        // name.
        get { Get(); return _name; }
    }

    /// <summary>
    /// What keeps the folders where they are: no local app data folder, another instance, or an
    /// older version still running.
    /// </summary>
    public static DataDirBlock Block(string root, bool holdsSingleInstance, bool legacyRunning)
    {
        if (root.Length == 0) return DataDirBlock.NoLocalAppData;
        // The checks run in this order, so only the first block that applies is reported.
        if (!holdsSingleInstance) return DataDirBlock.SingleInstance;
        return legacyRunning ? DataDirBlock.OldVersion : DataDirBlock.None;
    }

    /// <summary>
    /// Whether the rename is attempted: only when the new folder holds nothing, the old one exists
    /// and nothing blocks it.
    /// </summary>
    public static bool ShouldMove(DataDirNewState newState, bool oldExists, DataDirBlock block)
        => newState == DataDirNewState.None && oldExists && block == DataDirBlock.None;

    /// <summary>
    /// Renames the old folder to the new name when it can, settles on the folder to use and
    /// records the outcome in <see cref="Note"/>.
    /// </summary>
    public void Settle(bool holdsSingleInstance, bool legacyRunning)
    {
        lock (_gate)
        {
            string note;
            // Get has already latched a folder for the run. Renaming now could move the old folder
            // out from under reads that use it, so the rename is skipped.
            if (_dir is not null)
            {
                var using_ = _name == _oldName;
                note = "read before the rename check" + UsingFolder(using_ ? DataDirSide.Old : DataDirSide.New);
            }
            else
            {
                var side = DataDirSide.New;
                var block = Block(_root, holdsSingleInstance, legacyRunning);
                note = block == DataDirBlock.NoLocalAppData
                    ? "not renamed (skipped: no local app data)" + UsingFolder(side)
                    : RenameThenPick(block, out side);
                _name = side == DataDirSide.Old ? _oldName : _newName;
                _dir = NSPath.Combine(_root, _name);
            }

            // An empty note stays empty and gets no prefix.
            Note = note.Length == 0 ? string.Empty : NotePrefix + note;
        }
    }

    /// <summary>
    /// The rename, its retries, and the folder picked afterwards. The caller holds the gate.
    /// </summary>
    private string RenameThenPick(DataDirBlock block, out DataDirSide side)
    {
        var newDir = NSPath.Combine(_root, _newName);
        var oldDir = NSPath.Combine(_root, _oldName);
        var attempts = 0;
        var moved = false;
        Exception? moveError = null;

        try
        {
            // Both folders are probed again on each round, so the loop stops once the new folder
            // holds data or the old one is gone.
            while (ShouldMove(_fs.Probe(newDir), _fs.Exists(oldDir), block))
            {
                attempts++;
                try
                {
                    // Directory.Move fails when the target exists. ShouldMove has already ensured
                    // the new folder is absent or empty.
                    if (_fs.Exists(newDir)) _fs.DeleteEmpty(newDir);
                    _fs.Move(oldDir, newDir);
                    moved = true;
                    break;
                }
                catch (IOException ex) when (attempts <= _retryDelaysMs.Count)
                {
                    moveError = ex;
                }

                // attempts - 1 stays within the list, because the filter only admitted attempts up
                // to Count.
                _fs.Sleep(_retryDelaysMs[attempts - 1]);
            }
        }
        catch (Exception ex)
        {
            moveError = ex;
        }

        // The note names the error class and its HRESULT, never a path.
        var destinationData = _fs.Probe(newDir);
        var oldExists = _fs.Exists(oldDir);
        // The side is chosen from what is on disk after the attempts, not from what was there
        // before them.
        side = Pick(destinationData, oldExists);
        var using_ = UsingFolder(side);
        var n = attempts.ToString(CultureInfo.InvariantCulture);
        // Precedence: success, then an error, then the reason the old folder is still present. The
        // note is empty when there was no old folder to move.
        return moved ? $"renamed (attempts {n}){using_}"
            : moveError is not null
                ? $"not renamed ({moveError.GetType().Name} hr 0x{moveError.HResult.ToString("X8", CultureInfo.InvariantCulture)}, {n} attempts){using_}"
            : oldExists
                ? destinationData switch
                {
                    DataDirNewState.Unreadable => $"not renamed (new folder unreadable){using_}",
                    DataDirNewState.Data => $"found under both names{using_}, the old one is left as it is",
                    _ => block switch
                    {
                        DataDirBlock.OldVersion => $"not renamed (skipped: old version){using_}",
                        DataDirBlock.SingleInstance => $"not renamed (skipped: single instance){using_}",
                        _ => string.Empty,
                    },
                }
                : string.Empty;
    }

    private static string UsingFolder(DataDirSide side) =>
        side == DataDirSide.Old ? ", using the old folder" : ", using the new folder";

    /// <summary>
    /// The waits between rename attempts.
    /// </summary>
    private static readonly int[] ProductionRetryDelaysMs = [50, 150];
}
