"""Stand-in for the checking engine, a server that can't be had here: only the routes that the add-in
calls. Uploads are kept in memory, and the "check" counts a snapshot's elements per category."""
import json
import uuid
from collections import Counter

from fastapi import FastAPI, HTTPException, UploadFile
from fastapi.responses import HTMLResponse

SCHEMA = "codecomply-snapshot/1"
app = FastAPI()
models: dict[str, bytes] = {}


@app.get("/api/health")
def health():
    return {"status": "ok"}


@app.get("/", response_class=HTMLResponse)
def web_app():
    return "<!doctype html><title>CodeComply</title><h1>CodeComply</h1><p>Stand-in for the engine's web app.</p>"


@app.post("/api/models")
async def upload(ifc: UploadFile):
    model_id = uuid.uuid4().hex
    models[model_id] = await ifc.read()
    return {"modelId": model_id}


def snapshot(model_id: str):
    """The upload's snapshot, or None when the upload is not one; 404 for an unknown id."""
    if model_id not in models:
        raise HTTPException(404, "unknown model")
    try:
        data = json.loads(models[model_id])
    except ValueError:
        return None
    return data if isinstance(data, dict) and data.get("schema") == SCHEMA else None


@app.get("/api/models/{model_id}/status")
def status(model_id: str):
    return {"plan": "ready" if snapshot(model_id) is not None else "error"}


@app.post("/api/models/{model_id}/check")
def check(model_id: str):
    data = snapshot(model_id)
    if data is None:
        raise HTTPException(422, "the upload is not a snapshot")
    return {"modelId": model_id, "elements": Counter(e.get("category") for e in data.get("elements", []))}
