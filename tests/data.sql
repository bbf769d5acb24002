-- The tests' rows: two clients' digicards, none sent yet, and two persons.
USE calralin;
DELETE FROM Digicard;
DELETE FROM Person;
INSERT INTO Digicard (CardNumber, ClientID, IDNumber, FirstName, SurName) VALUES
  ('1001', 1, '20111222', 'Ana', 'Pérez'),
  ('1002', 1, '27333444', 'Luis', 'Gómez'),
  ('2001', 2, '30555666', 'Marta', 'Díaz');
INSERT INTO Person VALUES
  ('20111222', 'Ana', 'Pérez', 'F', 'Calle 1', '1000', '1980-01-02'),
  ('27333444', 'Luis', 'Gómez', 'M', 'Calle 2', '2000', '1975-03-04');
