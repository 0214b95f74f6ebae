"""Shared plumbing of the stand-ins of stubs/ (claude, copilot): JSON lines in and out, and the
session ids each stand-in remembers in a folder under the temp folder."""
import json, os, queue, sys, tempfile, threading

_out = threading.Lock()


def send(message):
    with _out:
        sys.stdout.write(json.dumps(message, ensure_ascii=False) + "\n")
        sys.stdout.flush()


class Inbox:
    """Standard input read by a thread: messages wait in a queue; None marks the end."""

    def __init__(self):
        self._queue = queue.Queue()
        self._held = []
        threading.Thread(target=self._read, daemon=True).start()

    def _read(self):
        for line in sys.stdin:
            line = line.strip()
            if line:
                try:
                    self._queue.put(json.loads(line))
                except ValueError:
                    pass
        self._queue.put(None)

    def next(self, timeout=None):
        """The next message (held ones first), None at the end, or TimeoutError."""
        if self._held:
            return self._held.pop(0)
        try:
            return self._queue.get(timeout=timeout)
        except queue.Empty:
            raise TimeoutError

    def take(self, wanted, timeout=None):
        """The first message that `wanted` accepts; the others are held for `next`."""
        skipped = []
        try:
            while True:
                message = self._queue.get(timeout=timeout)
                if message is None or wanted(message):
                    return message
                skipped.append(message)
        except queue.Empty:
            raise TimeoutError
        finally:
            self._held.extend(skipped)


class Sessions:
    """The session ids a stand-in created, kept as empty files."""

    def __init__(self, name):
        self.folder = os.path.join(tempfile.gettempdir(), name + "-standin-sessions")
        os.makedirs(self.folder, exist_ok=True)

    def remember(self, sid):
        open(os.path.join(self.folder, sid), "w").close()

    def known(self, sid):
        return bool(sid) and os.path.basename(sid) == sid and os.path.exists(os.path.join(self.folder, sid))


def run_shell(command, cwd=None):
    """Runs a command as the agent's shell tool would: its output, and whether it failed."""
    import subprocess
    done = subprocess.run(command, shell=True, cwd=cwd, capture_output=True, text=True, timeout=60)
    return (done.stdout + done.stderr).strip(), done.returncode != 0
